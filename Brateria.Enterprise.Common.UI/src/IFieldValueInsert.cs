/*
 * Declares a value-insert contract that keeps the last PropertyInfo and caret index, with
 * AddValueToField returning a string.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Brateria.Enterprise.Common.UI.Gui
{
    interface IFieldValueInsert
    {
        PropertyInfo LastPropertyInfo { get; set; }
        int LastCaretIndex { get; set; }

        string AddValueToField(string value);
    }
}
