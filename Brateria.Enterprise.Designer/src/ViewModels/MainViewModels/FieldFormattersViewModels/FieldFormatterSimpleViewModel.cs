/*
 * Exposes the settings of a simple text formatter for editing: space removal, character removal
 * and replacement options, and an output format. Each setting is written straight through to the
 * FieldFormatterSimple, with a notification only on change. Replacement rules are edited as one
 * semicolon-separated string, split into a list on write and joined on read. The context menu
 * offers insertable format tokens such as LEFT, RIGHT, MID, LEADINGZERO and the case functions.
 */
using Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using System;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

public class FieldFormatterSimpleViewModel : FieldFormatterBaseViewModel
{
    public FieldFormatterSimpleViewModel(FieldFormatterBase item) : base(item)
    {
    }

    public FieldFormatterSimple Settings
    {
        get
        {
            // Null when the item is not a FieldFormatterSimple; the properties below dereference
            // it without a check.
            return Item is FieldFormatterSimple s ? s : null;
        }
    }

    #region Data

    public bool RemoveSpaces
    {
        get { return Settings.RemoveSpaces; }
        set
        {
            if (Settings.RemoveSpaces != value)
            {
                Settings.RemoveSpaces = value;
                OnPropertyChanged(nameof(RemoveSpaces));
            }
        }
    }

    public bool CheckRemoveChars
    {
        get { return Settings.CheckRemoveChars; }
        set
        {
            if (Settings.CheckRemoveChars != value)
            {
                Settings.CheckRemoveChars = value;
                OnPropertyChanged(nameof(CheckRemoveChars));
            }
        }
    }

    public bool CheckRemoveExceptChars
    {
        get { return Settings.CheckRemoveExceptChars; }
        set
        {
            if (Settings.CheckRemoveExceptChars != value)
            {
                Settings.CheckRemoveExceptChars = value;
                OnPropertyChanged(nameof(CheckRemoveExceptChars));
            }
        }
    }

    public bool CheckReplaceChars
    {
        get { return Settings.CheckReplaceChars; }
        set
        {
            if (Settings.CheckReplaceChars != value)
            {
                Settings.CheckReplaceChars = value;
                OnPropertyChanged(nameof(CheckReplaceChars));
            }
        }
    }

    public string RemoveChars
    {
        get { return Settings.RemoveChars; }
        set
        {
            // The null check guards the Equals call; when the current value is null, any
            // assignment is stored and notified.
            if (Settings.RemoveChars == null || !Settings.RemoveChars.Equals(value))
            {
                Settings.RemoveChars = value;
                OnPropertyChanged(nameof(RemoveChars));
            }
        }
    }

    public string RemoveExceptChars
    {
        get { return Settings.RemoveExceptChars; }
        set
        {
            if (Settings.RemoveExceptChars == null || !Settings.RemoveExceptChars.Equals(value))
            {
                Settings.RemoveExceptChars = value;
                OnPropertyChanged(nameof(RemoveExceptChars));
            }
        }
    }

    public string ReplaceChars
    {
        // Joins the stored list with ';', so a list holding "a" and "b" reads as "a;b".
        get { return string.Join(";", Settings.ReplaceChars); }
        set
        {
            try
            {
                if (value != null)
                {
                    // For example, "a;b;" splits into "a", "b" and an empty final entry, and all
                    // three are stored. A null value is ignored and leaves the list as it was.
                    Settings.ReplaceChars = value.Split(';').ToList();
                    // Notifies on every non-null write, without comparing to the previous list.
                    OnPropertyChanged(nameof(ReplaceChars));
                }
            }
            catch (Exception)
            {
                // Any exception from the split or assignment is reported as a popup titled with
                // the formatter name, instead of propagating out of the setter.
                MessageHandler.SendPopupError(string.Format(Resources.Message_FieldFormatter_Title, Settings.Name), Resources.Message_Error_FieldFormatterInvalid);
            }
        }
    }

    public string OutputFormat
    {
        get { return Settings.OutputFormat; }
        set
        {
            if (Settings.OutputFormat == null || !Settings.OutputFormat.Equals(value))
            {
                Settings.OutputFormat = value;
                OnPropertyChanged(nameof(OutputFormat));
            }
        }
    }

    #endregion Data

    /// <summary>
    /// Clears the menu first, so repeated calls do not duplicate entries. Each item pairs an
    /// identifier with a token template and routes selection to RunContextCommand.
    /// </summary>
    public override void ComposeContextMenu()
    {
        ContextMenuItems.Clear();

        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{LEFT(1)}", "{LEFT(Count)}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{RIGHT(1)}", "{RIGHT(Count)}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{MID(1)}", "{MID(StartIndex)}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{MID(1,5)}", "{MID(StartIndex,Length)}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{LEADINGZERO(10)}", "{LEADINGZERO(Length)}", RunContextCommand, true));

        // Doubled braces in the interpolated string produce literal braces, so the template is
        // {UCASE()}.
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{UCASE()}", $"{{UCASE()}}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{LCASE()}", $"{{LCASE()}}", RunContextCommand, true));
        ContextMenuItems.Add(new ContextMenuItem("FIELDSFORMAT{NCASE()}", $"{{NCASE()}}", RunContextCommand, true));
    }
}
