/*
 * An assembly-internal strategy that takes a file path and returns a string.
 */
namespace Brateria.Enterprise.Common.FileSanitizers;

internal interface IFileSanitizerStrategy
{
    string Sanitize(string filePath);
}
