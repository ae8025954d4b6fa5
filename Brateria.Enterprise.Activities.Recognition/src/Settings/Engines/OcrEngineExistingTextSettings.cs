using System;

namespace Brateria.Enterprise.Activities.Recognition.Settings.Engines
{
    /// <summary>
    /// The engine that reads the text a document already holds (the text layer of a PDF); it
    /// recognises no images.
    /// </summary>
    [Serializable]
    public class OcrEngineExistingTextSettings : OcrEngineSettings
    {
        public override OcrEngineTypes OcrEngineType => OcrEngineTypes.ExistingText;
    }
}
