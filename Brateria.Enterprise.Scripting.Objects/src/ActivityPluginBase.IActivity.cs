using System;
using Brateria.Enterprise.Common.Interfaces;
using Settings = Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Scripting.Objects;

public abstract partial class ActivityPluginBase {
    /// <summary>
    /// IActivity entry: the batch is wrapped in an SCProcess and handed to the plugin's Execute.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, Settings.SettingsProfile settings, IFieldPopulator pop) {
        var batch = new SCProcess();
        batch.Initialize(docProcess);
        Batch = batch;
        return Execute(batch, settings);
    }

    /// <summary>
    /// Holds nothing that needs releasing.
    /// </summary>
    public virtual void Dispose() {
    }
}
