/*
 * Declares a disposable view model that exposes its settings object read-only.
 */
using Microsoft.Win32;
using Brateria.Enterprise.Common.Interfaces;
using System;

namespace Brateria.Enterprise.Common.UI.Gui
{
    public interface ISettingsObjectViewModel : IDisposable
    {
        ISettingsObject SettingsObject { get; }
    }
}
