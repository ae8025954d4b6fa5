/*
 * A static class with no members; anything added here needs no instance.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public static class SampleGlobal
{
}
