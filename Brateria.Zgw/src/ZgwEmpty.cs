/*
 * A type with no members, usable as a type argument.
 */
namespace Brateria.Zgw;

public sealed class ZgwEmpty;
