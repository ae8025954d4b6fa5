/*
 * Presents one node of a pattern tree in the designer and keeps its Children view models and the
 * underlying Pattern.Patterns list in step. Children can be added by hand, pasted from the
 * clipboard or created one per line of a text file. Each addition reaches Pattern.Patterns through
 * Children_CollectionChanged, which inserts the child's pattern at the same index, and removal
 * from Children removes it there too. LoadChildren goes the other way and rebuilds Children from
 * Pattern.Patterns. ComposeContextMenuTree builds menu items whose ids RunContext parses to
 * dispatch add, remove, copy, paste and load-from-file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using Brateria.Enterprise.Activities.Extraction.Settings.Patterns;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.RuleSettingsViewModels.PatternTreeViewModels;

/// <summary>
/// TEnum supplies the pattern type names stored as text in Pattern.PatternTypeString, and TPattern
/// is the concrete pattern created for new, pasted and file-loaded children; every child node is
/// built with the same two type arguments and the same AllowAllPatternTypes flag.
/// </summary>
public class PatternTreeViewModel<TEnum, TPattern> : BasePatternTreeViewModel where TEnum : struct, IConvertible, IComparable, IFormattable where TPattern : BasePattern, new()
{
    #region ENUMERATORS

    /// <summary>
    /// Pattern types offered when a rule pattern belongs to a file import application. Members
    /// without an explicit value count up from the previous one, so FileExtension is 2 and Script
    /// is 12, while DatePeriod is fixed at 22.
    /// </summary>
    public enum FilePatternTypes
    {
        [Description("All - Patterns are ignored")]
        All = 0,
        [Description("Batch Import Field")]
        BatchImportField = 1,
        FileExtension,
        FileName,
        FolderName,
        Locator,

        ParentFolderLvl1,
        ParentFolderLvl2,
        ParentFolderLvl3,

        [Description("PDF - Protected")]
        PdfProtected,
        [Description("PDF - Signed")]
        PdfSigned,
        [Description("PDF - Image + Text")]
        PdfText,
        [Description("Script")]
        Script,
        DatePeriod = 22,
    }

    /// <summary>
    /// Pattern types offered for rule patterns of any other application. Every member has an
    /// explicit value, so the declaration order (Body before From) does not match the numeric
    /// order; DatePeriod has the value 22 here as in FilePatternTypes.
    /// </summary>
    public enum MailPatternTypes
    {
        [Description("All - Patterns are ignored")]
        All = 0,

        Body = 4,
        From = 1,
        To = 2,
        Subject = 3,

        [Description("PDF - Protected")]
        PdfProtected = 6,
        [Description("PDF - Signed")]
        PdfSigned = 7,
        [Description("PDF - Image + Text")]
        PdfText = 8, 
        
        [Description("Locator")]
        Locator = 9,

        [Description("Attachment Count Include")]
        AttCountInclude = 10,
        [Description("Attachment Count Exclude")]
        AttCountExclude = 11,

        [Description("Mail folder")]
        MailFolder = 12,
        [Description("Script")]
        Script = 13,
        BodyHtml = 14,
        [Description("Batch Import Field")]
        BatchImportField = 15,
        DatePeriod = 22,
    }

    #endregion

    public PatternTreeViewModel(TreeViewItemViewModel parent, BasePattern pattern, bool allowAllPatternTypes) :
        base(parent, pattern, allowAllPatternTypes)
    {
        // Subscribing here makes every later change to Children mirror itself into
        // Pattern.Patterns.
        Children.CollectionChanged += Children_CollectionChanged;
    }

    #region PUBLIC PROPERTIES

    private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        int newIndex;

        // Only the first item of NewItems or OldItems is handled, so each change must touch a
        // single child; Move, Replace and any other unlisted action throw.
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:

                // Removing and then inserting leaves one copy of the child's pattern at the
                // child's own index. For example, with Patterns [A, B] and a new child C added at
                // index 2, Remove(C) does nothing and Insert(2, C) gives [A, B, C].
                newIndex = Children.IndexOf(e.NewItems[0] as TreeViewItemViewModel);

                Pattern.Patterns.Remove(((PatternTreeViewModel<TEnum, TPattern>)e.NewItems[0]).Pattern);
                Pattern.Patterns.Insert(newIndex, ((PatternTreeViewModel<TEnum, TPattern>)e.NewItems[0]).Pattern);

                break;

            case NotifyCollectionChangedAction.Remove:
                Pattern.Patterns.Remove((e.OldItems[0] as PatternTreeViewModel<TEnum, TPattern>).Pattern);
                break;

            // Reset is ignored, so clearing Children leaves Pattern.Patterns intact; if it emptied
            // that list, the loop in LoadChildren would find nothing to rebuild.
            case NotifyCollectionChangedAction.Reset:
                break;

            default:
                throw new Exception("Unhandled accounts observablecollection action: " + e.Action);
        }
    }

    public TEnum PatternType
    {
        // Parses the stored type name back into TEnum by name; the setter stores value.ToString(),
        // so the two round-trip, and a stored name that is not a TEnum member makes Enum.Parse
        // throw.
        get => (TEnum)Enum.Parse(typeof(TEnum), Pattern.PatternTypeString);
        set
        {
            Pattern.PatternTypeString = value.ToString();
            OnPropertyChanged("PatternType");
            RefreshView();
            RefreshPatternType();
        }
    }

    public override bool CanPastePattern
    {
        get
        {
            // The clipboard format name joins the pattern type's full name with this assembly's
            // version, so a copied pattern only pastes into nodes of the same TPattern in a
            // designer of the same version.
            if (!Clipboard.ContainsData(typeof(TPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version))
                return false;

            // !!! Do not use Clipboard.GetData != null as it results in errors
            object clipboardData = Clipboard.GetData(typeof(TPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version);

            if (!(clipboardData is BasePattern clipboardPattern))
                return false;

            // The check runs on a clone of the clipboard object; CanDropPattern returning null
            // means the pattern may be dropped here, and any other result disables paste.
            BasePattern pattern = ObjectCopier.Clone(clipboardPattern);

            return CanDropPattern(pattern) == null;
        }
    }

    public IEnumerable<KeyValuePair<string, string>> PatternTypesList
    {
        get
        {
            // Rule patterns choose their list from the pattern's application rather than from
            // TEnum: file import gets FilePatternTypes, every other application gets
            // MailPatternTypes, and AllowAllPatternTypes is not consulted.
            if (typeof(TEnum) == typeof(RulePatternTypes))
            {
                if ((Pattern as RulePattern).PatternApplication == Applications.FileImport)
                    return EnumHelper.GetAllValuesAndDescriptions<FilePatternTypes>();

                return EnumHelper.GetAllValuesAndDescriptions<MailPatternTypes>();
            }


            if (AllowAllPatternTypes)
                return EnumHelper.GetAllValuesAndDescriptions<TEnum>();

            // Without AllowAllPatternTypes only the first two entries of the TEnum list are
            // offered.
            return EnumHelper.GetAllValuesAndDescriptions<TEnum>().Take(2);
        }
    }

    #endregion

    /// <summary>
    /// A new child always starts as Match. Rule patterns also take this node's application.
    /// </summary>
    public override void AddPattern()
    {
        if (!CanAddPattern)
            return;

        TPattern pattern = new TPattern();
        if (pattern is RulePattern rPattern)
            rPattern.PatternApplication = PatternApplication;
            
        pattern.SetMatchLogic(MatchLogic.Match);

        // Adding to Children fires Children_CollectionChanged, which is what puts the new pattern
        // into Pattern.Patterns.
        Children.Add(new PatternTreeViewModel<TEnum, TPattern>(this, pattern, AllowAllPatternTypes));
    }

    public override void CopyPattern()
    {
        Pattern.StoreItems();
        // This is the same format name that CanPastePattern and PastePattern read. StoreItems is
        // called before the pattern goes on the clipboard and UnStoreItems after it, and
        // PastePattern calls UnStoreItems on the pasted clone to match.
        Clipboard.SetData(typeof(TPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version, Pattern);
        Pattern.UnStoreItems();
    }

    /// <summary>
    /// Adds the copied pattern as a new child, under a new id so that the same copy can be pasted
    /// more than once.
    /// </summary>
    public override void PastePattern()
    {
        if (!CanPastePattern)
            return;

        // Cloning keeps the new child separate from the object read from the clipboard.
        var pattern = ObjectCopier.Clone(Clipboard.GetData(typeof(TPattern).ToString() + Assembly.GetExecutingAssembly().GetName().Version) as TPattern);
        pattern.Id = Guid.NewGuid();
        pattern.UnStoreItems();
        Children.Add(new PatternTreeViewModel<TEnum, TPattern>(this, pattern, AllowAllPatternTypes));
    }


    /// <summary>
    /// Removing this node from the parent's Children makes the parent's Children_CollectionChanged
    /// remove this pattern from the parent's Pattern.Patterns. The cast needs a parent of the same
    /// generic type, and the REMOVE menu item is enabled only then.
    /// </summary>
    public override void RemovePattern()
    {
        (Parent as PatternTreeViewModel<TEnum, TPattern>).Children.Remove(this);
    }

    /// <summary>
    /// Adds one Match child per line of the chosen file, with the line as a fixed or regex match
    /// object. Blank lines also become patterns. Cancelling changes nothing. On a read error the
    /// popup is shown, and nothing has been added yet.
    /// </summary>
    private void LoadFromFile(MatchObjectTypes objectType, TEnum patternType)
    {
        OpenFileDialog dlg = new OpenFileDialog
        {
            DefaultExt = ".txt",
            Filter = "Text documents (.txt)|*.txt"
        };

        bool? result = dlg.ShowDialog();
        // ShowDialog returns null or false when no file was chosen; both are treated as cancel.
        if (!result.GetValueOrDefault())
            return;
            
        try
        {
            string[] lines = EncodingTextFileHelper.ReadAllLines(dlg.FileName);

            foreach (string line in lines)
            {
                TPattern pattern = new TPattern();
                pattern.SetMatchLogic(MatchLogic.Match);
                // The type is stored by enum name, the same way the PatternType setter stores it.
                pattern.PatternTypeString = patternType.ToString();
                pattern.MatchObject = line;
                pattern.MatchObjectType = objectType;

                    
                // Every Add goes through Children_CollectionChanged, so each pattern is placed in
                // Pattern.Patterns at the matching index, in file order.
                Children.Add(new PatternTreeViewModel<TEnum, TPattern>(this, pattern, AllowAllPatternTypes));
            }
        }
        catch (Exception ex)
        {
            MessageHandler.SendPopupError(Resources.Message_PatternLoading_Title,
                string.Format(Resources.Message_Error_LoadingPatterns, dlg.FileName, ex.Message));
        }
    }

    public override void LoadChildren()
    {
        MessageHandler.Log.Invoke(GetType().Name + " - LoadChildren - Begin", 1);

        Children.SuspendNotifications();
    
        Children.Clear();

        // The rebuild reads Pattern.Patterns itself, so one view model is made per stored child,
        // in stored order.
        foreach (BasePattern childPattern in Pattern.Patterns)
        {
            Children.Add(new PatternTreeViewModel<TEnum, TPattern>(this, childPattern, AllowAllPatternTypes));
        }

        Children.ResumeNotifications();

        MessageHandler.Log.Invoke(GetType().Name + " - LoadChildren - End", -1);
    }

    public override void ComposeContextMenuTree()
    {
        ContextMenuItems.Clear();

        // The ids given here match the cases tested in RunContext, so the two must be changed
        // together.
        ContextMenuItems.Add(new ContextMenuItem("ADD", Resources.Message_Add, RunContextCommand, CanAddPattern,
            "/Brateria.Enterprise.Designer;component/Images/a.plus.png"));

        // REMOVE is enabled only below another pattern node of the same type, because
        // RemovePattern casts Parent to that type; the root pattern cannot be removed.
        ContextMenuItems.Add(new ContextMenuItem("REMOVE", Resources.Message_Remove, RunContextCommand,
            (Parent is PatternTreeViewModel<TEnum, TPattern>),
            "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));

        ContextMenuItems.Add(new ContextMenuItem(true));
            
        ContextMenuItems.Add(new ContextMenuItem("COPY", Resources.Message_Copy, RunContextCommand, true,
            "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));

        // CanPastePattern reads the clipboard when the menu is built, so the enabled state
        // reflects the clipboard at that moment.
        ContextMenuItems.Add(new ContextMenuItem("PASTE", Resources.ContextMenu_Paste, RunContextCommand, CanPastePattern,
            "/Brateria.Enterprise.Designer;component/Images/a.paste.png"));
        ContextMenuItems.Add(new ContextMenuItem(true));

        // Loading from a file is enabled only when this node's logic is neither Match nor Not
        // (which holds one child).
        ContextMenuItem loadFromFileMenu = new ContextMenuItem("LOADFROMFILE", Resources.Message_LoadFromFile, RunContextCommand, 
            (Pattern.MatchLogic != MatchLogic.Match && Pattern.MatchLogic != MatchLogic.Not));

        // The regex and fixed submenus are always enabled; only the parent item above gates them.
        ContextMenuItem loadFromFileMenuRegex = new ContextMenuItem("LOADFROMFILEREGEX", Resources.Message_LoadAsRegex, RunContextCommand, true);
        ContextMenuItem loadFromFileMenuFixed = new ContextMenuItem("LOADFROMFILEFIXED", Resources.Message_LoadAsFixed, RunContextCommand, true);

        foreach (var value in PatternTypesList)
        {
            // Sub-item ids append the list key to the prefix, for example
            // LOADFROMFILEREGEXSubject, and RunContext later parses that key with Enum.Parse
            // against TEnum.
            loadFromFileMenuRegex.SubItems.Add(new ContextMenuItem("LOADFROMFILEREGEX" + value.Key, value.Key, RunContextCommand, true));
            loadFromFileMenuFixed.SubItems.Add(new ContextMenuItem("LOADFROMFILEFIXED" + value.Key, value.Key, RunContextCommand, true));
        }

        loadFromFileMenu.SubItems.Add(loadFromFileMenuRegex);
        loadFromFileMenu.SubItems.Add(loadFromFileMenuFixed);

        ContextMenuItems.Add(loadFromFileMenu);
    }

    protected override void RunContext(string param)
    {
        // Command ids are compared in upper case, so any casing of the fixed commands is accepted.
        switch (param.ToUpper())
        {
            case "ADD":
                AddPattern();
                break;
            case "REMOVE":
                RemovePattern();
                break;
            case "COPY":
                CopyPattern();
                break;
            case "PASTE":
                PastePattern();
                break;
        }

        // Load commands are recognised by prefix. For LOADFROMFILEREGEXSubject, the upper-cased
        // text minus the prefix is REGEXSUBJECT, and its first five characters REGEX pick the
        // match object type. The original text minus LOADFROMFILEREGEX then leaves Subject, which
        // is parsed as the TEnum pattern type with its own casing kept.
        if (param.ToUpper().StartsWith("LOADFROMFILE"))
        {
            string type = param.ToUpper().Replace("LOADFROMFILE", "").Substring(0, 5);
            switch (type)
            {
                case "REGEX":
                    LoadFromFile(MatchObjectTypes.Regex, (TEnum)Enum.Parse(typeof(TEnum), param.Replace("LOADFROMFILEREGEX", "")));
                    break;
                case "FIXED":
                    LoadFromFile(MatchObjectTypes.Fixed, (TEnum)Enum.Parse(typeof(TEnum), param.Replace("LOADFROMFILEFIXED", "")));
                    break;
            }
        }
    }
}
