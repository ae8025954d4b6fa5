/*
 * A disposable activity whose Execute takes a document process, settings and a field populator and
 * returns a bool.
 */
using System;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Common.Interfaces;

public interface IActivity : IDisposable
{
    bool Execute(IDocumentProcess docProcess, SettingsProfile settings, IFieldPopulator pop);
}
