/*
 * Options for the CSV parser: how to fill a missing field, handle a parse error and trim values.
 */
using System;

namespace Brateria.Enterprise.Common.CsvParser;

public enum MissingFieldAction
{
    ParseError = 0,
    ReplaceByEmpty = 1,
    ReplaceByNull = 2
}

public enum ParseErrorAction
{
    RaiseEvent = 0,
    AdvanceToNextLine = 1,
    ThrowException = 2
}

/// <summary>
/// A flags enum: All (3) is UnquotedOnly | QuotedOnly (1 | 2).
/// </summary>
[Flags]
public enum ValueTrimmingOptions
{
    None = 0,
    UnquotedOnly = 1,
    QuotedOnly = 2,
    All = 3
}
