/*
 * A conversion script that converts nothing: ConvertFile ignores newFileName and returns the input
 * name.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleConversion : ConversionScriptBase
{
    public override string ConvertFile(string fileName, string newFileName)
    {
        return fileName;
    }
}
