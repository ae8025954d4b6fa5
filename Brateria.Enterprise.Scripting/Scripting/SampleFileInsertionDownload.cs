/*
 * A download script whose DownloadFile ignores the URI and returns internalPath as given.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Scripting.Objects;

public class SampleFileInsertionDownload : FileInsertionDownloadScriptBase
{
    public override string DownloadFile(string uri, string internalPath)
    {
        return internalPath;
    }
}
