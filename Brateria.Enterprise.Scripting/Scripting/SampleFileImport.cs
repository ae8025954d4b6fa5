/*
 * A file import script whose ImportFiles ignores the folder and returns an empty batch list.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleFileImport : FileImportScriptBase
{
    public override List<SCFileImportBatch> ImportFiles(string folder)
    {
        return new List<SCFileImportBatch>();
    }
}
