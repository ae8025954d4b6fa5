/*
 * Base view model that builds a nested context menu of field placeholders and writes the chosen
 * placeholder, or clipboard text, into the string property that was last edited.
 * ComposeContextMenuFields refills ContextMenuItems with fixed field groups and, unless only main
 * fields are wanted, with groups taken from the workflow activities that lead to the current tree
 * node. Every leaf entry is bound to RunContextCommand, which passes the entry's key to
 * RunContext. RunContext strips the group prefix from the key and hands the result to
 * AddValueToField. That method writes through LastPropertyInfo at LastCaretIndex, so both must be
 * set through the IFieldValueInsert properties before an entry is run; without a LastPropertyInfo
 * nothing is written.
 */
using Brateria.Enterprise.Common.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Common.UI.Gui
{
    /// <summary>
    /// Eine erweiterte Klasse vom <see cref="System.ComponentModel.INotifyPropertyChanged"/>-Typ mit Kontextmenü-Unterstützung.
    /// </summary>
    public abstract class ObservableObjectWithContext : ViewModelBase, IContextMenu, IFieldValueInsert, IDisposable
    {
        /// <summary>
        /// Eine <see cref="DelegateCommand"/>-Instanz der <see cref="RunContextCommand"/>-Instanz.
        /// </summary>
        private Telerik.Windows.Controls.DelegateCommand runContextCommand;

        /// <summary>
        /// Eine Liste der verfügbaren Kontextmenüs.
        /// </summary>
        private RadObservableCollection<ContextMenuItem> contextMenuItems;

        /// <summary>
        /// Letztes gültiges <see cref="System.Reflection.PropertyInfo"/>-Objekt zum zugegriffenen Objekt.
        /// </summary>
        private System.Reflection.PropertyInfo lastPropertyInfo;

        /// <summary>
        /// Letztes gültiges <see cref="System.Windows.Controls.TextBoxBase.CaretIndex"/> zum zugegriffenen Objekt.
        /// </summary>
        private int lastCaretIndex;

        #region Public Properties
        /// <summary>
        /// Verfügbare Kontextmenüs.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public RadObservableCollection<ContextMenuItem> ContextMenuItems
        {
            get
            {
                // The collection is created lazily on first read and is never replaced afterwards,
                // so a view bound to it keeps seeing the same instance while
                // ComposeContextMenuFields clears and refills it.
                if (contextMenuItems == null)
                    contextMenuItems = new RadObservableCollection<ContextMenuItem>();

                return contextMenuItems;
            }
        }

        /// <summary>
        /// Bindung für die auszuführende Aktion im Kontextmenü.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public Telerik.Windows.Controls.DelegateCommand RunContextCommand
        {
            get
            {
                // The command is built once and shared by every leaf entry, so all menu entries
                // route into the same RunContext call and differ only by the parameter they pass.
                if (runContextCommand == null)
                {
                    runContextCommand = new DelegateCommand((param) =>
                    {
                        // The parameter is the entry's key. A parameter that is not a string
                        // becomes null here, but RunContext needs a non-null string because
                        // Regex.Replace does not accept null input.
                        RunContext(param as string);
                    });
                }

                return runContextCommand;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Diese Methode zeichnet das Kontextmenü auf.
        /// </summary>
        public virtual void ComposeContextMenu()
        {

        }

        /// <summary>
        /// Kontextmenü für Informationen aus dem aktuellen Workflow.
        /// </summary>
        public virtual void ComposeContextMenuTree()
        {

        }

        /// <summary>
        /// Bindung für die auszuführende Aktion im Kontextmenü für Felder-Einfügung.
        /// </summary>
        /// <param name="isErr">Gibt an, ob auch Fehlerfelder angezeigt werden sollen.</param>
        /// <param name="isRemove">Gibt an, ob die Entfernen-Funktionalität angezeigt werden soll.</param>
        /// <param name="mainFieldsOnly">Gibt an, ob nur die Hauptfelder angezeigt werden sollen.</param>
        public void ComposeContextMenuFields(bool isErr, bool isRemove, bool mainFieldsOnly = false, bool isRulesLevel = false)
        {
            // Notifications stay suspended while the collection is cleared and refilled, so bound
            // controls refresh once. Both exit paths below resume them.
            ContextMenuItems.SuspendNotifications();

            ContextMenuItems.Clear();
            ContextMenuItem contextMenu = null;

            // Each leaf key is the group prefix followed by a value from EnumHelper in braces, for
            // example FIELDSIMPORT{X}. The display text is already {X}, and RunContext later cuts
            // off the prefix so that only {X} is inserted.
            contextMenu = new ContextMenuItem("FIELDSIMPORT", Properties.Resources.ContextMenu_MessageFields);
            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportMessageArchive>())
            {
                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSIMPORT{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
            }
            // All keys in this group share one prefix, so ordering by Key sorts the entries by
            // placeholder. The reporting, error, general and function groups below keep the order
            // in which EnumHelper returns them.
            contextMenu.SubItems = contextMenu.SubItems.OrderBy(p => p.Key).ToList();
            ContextMenuItems.Add(contextMenu);

            // Both import groups use the key FIELDSIMPORT, so the two top-level entries cannot be
            // told apart by key alone.
            contextMenu = new ContextMenuItem("FIELDSIMPORT", Properties.Resources.ContextMenu_FileFields);
            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsImportFileArchive>())
            {
                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSIMPORT{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
            }
            contextMenu.SubItems = contextMenu.SubItems.OrderBy(p => p.Key).ToList();
            ContextMenuItems.Add(contextMenu);

            contextMenu = new ContextMenuItem("FIELDSREPORT", Properties.Resources.ContextMenu_ReportingFields);
            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsReporting>())
            {
                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSREPORT{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
            }
            ContextMenuItems.Add(contextMenu);

            // Exception fields are offered only when the caller asks for them with isErr.
            if (isErr)
            {
                contextMenu = new ContextMenuItem("FIELDSERROR", Properties.Resources.ContextMenu_ExceptionFields);
                foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsError>())
                {
                    contextMenu.SubItems.Add(new ContextMenuItem("FIELDSERROR{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                }
                ContextMenuItems.Add(contextMenu);
            }

            contextMenu = new ContextMenuItem("FIELDSGENERAL", Properties.Resources.ContextMenu_GeneralFields);
            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsGeneral>())
            {
                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSGENERAL{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
            }
            ContextMenuItems.Add(contextMenu);

            contextMenu = new ContextMenuItem("FIELDSFUNCTION", Properties.Resources.ContextMenu_FunctionFields);
            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsFunction>())
            {
                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSFUNCTION{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
            }
            ContextMenuItems.Add(contextMenu);

            // With mainFieldsOnly the method stops after five fixed groups, or six with isErr.
            // Because it skips the end of the method, it must resume notifications here, and no
            // paste or remove entries are added.
            if (mainFieldsOnly)
            {
                ContextMenuItems.ResumeNotifications();
                return;
            }

            // An entry built from true is placed between the fixed groups and the
            // workflow-dependent part that follows.
            ContextMenuItems.Add(new ContextMenuItem(true));

            // The cast assumes the instance derives from TreeViewItemViewModel, otherwise reading
            // Parent fails. Workflow groups are built only when the node has a parent or the
            // caller is at rules level.
            if ((this as TreeViewItemViewModel).Parent != null || isRulesLevel)
            {
                var parent = (this as TreeViewItemViewModel).Parent;

                // Outside rules level, the loop walks up to the nearest IWorkflowViewModel
                // ancestor. At rules level the direct parent is taken as it is, without any type
                // check.
                if (!isRulesLevel)
                {
                    while (parent != null && !(parent is IWorkflowViewModel))
                    {
                        parent = parent.Parent;
                    }
                }

                // A null parent means no workflow ancestor was found, so no activity groups are
                // added and the method goes on to the paste entry.
                if (parent != null)
                {
                    // If the node found here sits directly under another IWorkflowViewModel, the
                    // higher node supplies the workflow.
                    if (parent.Parent is IWorkflowViewModel)
                        parent = parent.Parent;

                    // At rules level the direct parent, or its parent, must be an
                    // IWorkflowViewModel for this cast to yield a workflow.
                    IWorkflow workflow = (parent as IWorkflowViewModel).IWorkflow;

                    // Candidates are all activities except the Import and CompletionProcessed
                    // types and those whose settings are still the default.
                    var preActivityContainers = workflow.Activities.Where(p => p.ActivityType != ActivityTypes.Import &&
                                                                               p.ActivityType != ActivityTypes.CompletionProcessed &&
                                                                               !p.ActivitySettings.IsDefault)
                                                                   .ToList();
                    var activityContainers = new List<IActivityContainer>();

                    // At rules level every candidate counts. Otherwise only candidates that reach
                    // the current activity are kept, using the filter below.
                    if (isRulesLevel)
                        activityContainers = preActivityContainers;
                    else
                    {
                        // Each ancestor is probed through dynamic binding for an ActivityContainer
                        // member. A RuntimeBinderException means the member is absent, so the walk
                        // moves to that ancestor's parent. The walk stops at the first ancestor
                        // that has the member, or at null.
                        dynamic container = (this as TreeViewItemViewModel).Parent;
                        while (container != null)
                        {
                            try
                            {
                                var activityContainer = container.ActivityContainer;
                                break;
                            }
                            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                            {
                                container = container.Parent;
                                continue;
                            }
                        }

                        // The container stays null when no ancestor exposes ActivityContainer. The
                        // list then stays empty and no activity groups are added.
                        if (parent != null && container != null)
                        {
                            foreach (var preActivityContainer in preActivityContainers)
                            {
                                // A candidate is kept when workflow.HasEndPointActivity returns
                                // true for it and the current activity. The Contains check keeps
                                // each activity only once.
                                if (workflow.HasEndPointActivity(preActivityContainer, container.ActivityContainer) && !activityContainers.Contains(preActivityContainer))
                                    activityContainers.Add(preActivityContainer);
                            }
                        }
                    }

                    // Each kind of group is added at most once across all containers, checked by
                    // key prefix. The FIELDSKC and FIELDSALFRESCO groups have no such check and
                    // are added once for each matching container.
                    foreach (var container in activityContainers)
                    {
                        // The archive group appears once when any relevant activity is of the
                        // Archiving type.
                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSARCHIVE")) && container.ActivityType == ActivityTypes.Archiving)
                        {
                            contextMenu = new ContextMenuItem("FIELDSARCHIVE", Properties.Resources.ContextMenu_ArchiveFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsArchivingValues>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSARCHIVE{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                        }

                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSARCHIVE")) && container.ActivityType == ActivityTypes.Archiving)
                        {
                            contextMenu = new ContextMenuItem("FIELDSARCHIVE", Properties.Resources.ContextMenu_ArchiveFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsArchivingValues>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSARCHIVE{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                        }

                        // The annotation group is followed by its own divider entry, as are the
                        // separation and classification groups below.
                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSANNOTATIONOUTPUT")) && container.ActivityType == ActivityTypes.AnnotationText)
                        {
                            contextMenu = new ContextMenuItem("FIELDSANNOTATIONOUTPUT", Properties.Resources.ContextMenu_AnnotationFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsAnnotationOutput>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSANNOTATIONOUTPUT{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            contextMenuItems.Add(contextMenu);
                            ContextMenuItems.Add(new ContextMenuItem(true));
                        }

                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSSEPARATION")) && container.ActivityType == ActivityTypes.Separation)
                        {
                            contextMenu = new ContextMenuItem("FIELDSSEPARATION", Properties.Resources.ContextMenu_SeparationFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsSeparation>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSSEPARATION{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                            ContextMenuItems.Add(new ContextMenuItem(true));
                        }

                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSCLASSIFICATION")) && container.ActivityType == ActivityTypes.Classification)
                        {
                            contextMenu = new ContextMenuItem("FIELDSCLASSIFICATION", Properties.Resources.ContextMenu_ClassificationFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsClassification>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSCLASSIFICATION{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                            ContextMenuItems.Add(new ContextMenuItem(true));
                        }

                        if (!ContextMenuItems.Any(p => p.Key != null && p.Key.StartsWith("FIELDSEXTRACTION")) && container.ActivityType == ActivityTypes.Extraction)
                        {
                            // The first Extraction container builds one group covering every
                            // Extraction container in the list. Later Extraction containers are
                            // then skipped by the key check above.
                            var filteredActivityContainers = activityContainers.Where(p => p.ActivityType == ActivityTypes.Extraction).ToList();

                            if (filteredActivityContainers.Any())
                            {
                                contextMenu = new ContextMenuItem("FIELDSEXTRACTION", Properties.Resources.ContextMenu_ExtractionFields);
                                List<IExtractionField> extractionFields = new List<IExtractionField>();

                                foreach (var filteredAC in filteredActivityContainers)
                                {
                                    // One submenu is built per extraction activity, titled by its
                                    // Name (empty when Name is null) and holding a batch child and
                                    // a document child. The submenu's own key is empty.
                                    ContextMenuItem item = new ContextMenuItem("", filteredAC.Name ?? "");

                                    // The list is reused for each activity: it is cleared, then
                                    // filled with the activity's Batch fields. The cast assumes
                                    // the settings implement IExtractionSettings.
                                    extractionFields.Clear();

                                    (filteredAC.ActivitySettings as IExtractionSettings).LoadAllExtractionFields().Where(p => p.FieldType == FieldTypes.Batch).ToList().ForEach(p => { extractionFields.Add(p); });

                                    var extractionFieldsBatch = new ContextMenuItem("", Properties.Resources.ContextMenu_BatchFields);

                                    foreach (var value in extractionFields.OrderBy(p => p.Name))
                                    {
                                        // Batch keys put CEBField before the field name. A field
                                        // Total gives FIELDSEXTRACTION{CEBFieldTotal}, which
                                        // RunContext inserts as {CEBFieldTotal}, while the entry
                                        // shows only Total.
                                        extractionFieldsBatch.SubItems.Add(new ContextMenuItem("FIELDSEXTRACTION{CEBField" + value.Name + "}", value.Name, RunContextCommand));
                                    }

                                    extractionFields.Clear();

                                    (filteredAC.ActivitySettings as IExtractionSettings).LoadAllExtractionFields().Where(p => p.FieldType == FieldTypes.Document).ToList().ForEach(p => { extractionFields.Add(p); });

                                    var extractionFieldsDocument = new ContextMenuItem("", Properties.Resources.ContextMenu_DocumentFields);

                                    foreach (var value in extractionFields.OrderBy(p => p.Name))
                                    {
                                        // Document keys use CEField instead, so Total becomes
                                        // {CEFieldTotal} once it is inserted.
                                        extractionFieldsDocument.SubItems.Add(new ContextMenuItem("FIELDSEXTRACTION{CEField" + value.Name + "}", value.Name, RunContextCommand));
                                    }

                                    item.SubItems.Add(extractionFieldsBatch);
                                    item.SubItems.Add(extractionFieldsDocument);

                                    contextMenu.SubItems.Add(item);
                                }

                                ContextMenuItems.Add(contextMenu);
                            }
                        }

                        // This group is added for every container of this type, because there is
                        // no key check before it.
                        if (container.ActivityType == ActivityTypes.ExportKofaxCapture)
                        {
                            contextMenu = new ContextMenuItem("FIELDSKC", Properties.Resources.ContextMenu_KofaxCaptureFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsKofaxCapture>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSKC{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                        }

                        if (container.ActivityType == ActivityTypes.ExportAlfresco)
                        {
                            contextMenu = new ContextMenuItem("FIELDSALFRESCO", Properties.Resources.ContextMenu_AlfrescoFields);
                            foreach (var value in EnumHelper.GetAllValuesAndDescriptions<CEFieldsAlfresco>())
                            {
                                contextMenu.SubItems.Add(new ContextMenuItem("FIELDSALFRESCO{" + value.Value + "}", "{" + value.Value + "}", RunContextCommand));
                            }

                            ContextMenuItems.Add(contextMenu);
                        }
                    }
                }
            }

            // Paste is enabled only if the clipboard held text when the menu was composed.
            // RunContext reads the clipboard again at the moment the entry is run.
            contextMenu = new ContextMenuItem("PASTE", Properties.Resources.ContextMenu_Paste, RunContextCommand, Clipboard.ContainsText());
            ContextMenuItems.Add(contextMenu);

            if (isRemove)
            {
                ContextMenuItems.Add(new ContextMenuItem(true));

                // In this class's RunContext, the key Remove reaches the default branch because
                // there is no case for it.
                contextMenu = new ContextMenuItem("Remove", Properties.Resources.ContextMenu_RemoveMapping, RunContextCommand);
                ContextMenuItems.Add(contextMenu);
            }

            // Resuming notifications lets bound controls pick up the rebuilt menu in one refresh.
            ContextMenuItems.ResumeNotifications();
        }

        /// <summary>
        /// Diese Methode startet, je nach gewähltem Kontext-Menü, die entsprechende Funktionalität. Wenn Nothing gewählt wurde, wird der Parameter als einfacher Text beim letzten Eingabefeld eingefügt.
        /// </summary>
        /// <param name="param">Auszuführende Aktion im Kontextmenü.</param>
        protected virtual async void RunContext(string param)
        {
            // The pattern replaces everything from FIELDS up to the last opening brace with a
            // single brace. FIELDSREPORT{A} becomes {A}, while PASTE has no match and stays
            // unchanged. If matching takes longer than Global.RegexTimeout milliseconds, a
            // RegexMatchTimeoutException is thrown.
            string text = System.Text.RegularExpressions.Regex.Replace(param, "FIELDS.*{", "{", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
            // Upper-casing makes the PASTE check case-insensitive. Every other key falls to the
            // default branch and is inserted as the stripped text.
            switch (param.ToUpper())
            {
                case "PASTE":
                    // The current clipboard text is inserted at the saved caret position in place
                    // of a placeholder.
                    AddValueToField(Clipboard.GetText());
                    break;

                default:
                    AddValueToField(text);
                    break;
            }
        }

        #region INotifyPropertyChanged Members
        /// <summary>
        /// Diese Methode löst das PropertyChanged-Ereignis für die angegebene Eigenschaft aus.
        /// </summary>
        /// <param name="propertyName">Name der Eigenschaft, dessen Wert geändert wurde.</param>
        public void OnPropertyChanged(string propertyName)
        {
            // This makes the base class's notification available to external callers under this
            // public signature.
            base.OnPropertyChanged(propertyName);
        }
        #endregion

        #region IFieldValueInsert
        /// <summary>
        /// Eine referenz auf der <see cref="System.Reflection.PropertyInfo"/>-Typ für <see cref="IFieldValueInsert"/>.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public System.Reflection.PropertyInfo LastPropertyInfo
        {
            get
            {
                return lastPropertyInfo;
            }
            set
            {
                // The property stays null until it is assigned, and AddValueToField then writes
                // nothing.
                lastPropertyInfo = value;
            }
        }

        /// <summary>
        /// Eine referenz auf der <see cref="System.Windows.Controls.TextBoxBase.CaretIndex"/>-Typ für <see cref="IFieldValueInsert"/>.
        /// </summary>
        [Display(AutoGenerateField = false)]
        public int LastCaretIndex
        {
            get
            {
                return lastCaretIndex;
            }
            set
            {
                // This is the insertion position that AddValueToField uses within the current
                // value of LastPropertyInfo.
                lastCaretIndex = value;
            }
        }

        /// <summary>
        /// Diese Methode fügt ein bestimmter Wert in die <see cref="IFieldValueInsert.LastPropertyInfo"/>.
        /// </summary>
        /// <param name="value">Einzufügender Wert</param>
        /// <returns>Wert aus dem letzten gültigen TextBox, wenn es gültig ist. Ansonsten null.</returns>
        public string AddValueToField(string value)
        {
            // Without a target property nothing is written, and the method returns null.
            if (LastPropertyInfo != null)
            {
                // The value is inserted at the caret: with "Name: " and caret 6, inserting {X}
                // gives "Name: {X}". A null current value is replaced by the inserted value
                // whatever the caret is. A caret below 0 or beyond the text length makes Insert
                // throw ArgumentOutOfRangeException.
                string text = LastPropertyInfo.GetValue(this)?.ToString().Insert(LastCaretIndex, value) ?? value;
                // The property must be writable and accept a string, otherwise SetValue throws.
                LastPropertyInfo.SetValue(this, text, null);

                // The property is read back after the write, so the returned string reflects
                // whatever the setter actually stored.
                return LastPropertyInfo.GetValue(this).ToString();
            }

            return null;
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Diese Methode gibt nicht verwaltete Ressourcenobjekte frei, die zurückgesetzt oder freigegeben wurden.
        /// </summary>
        public void Dispose()
        {
            // The standard dispose pattern: release through Dispose(true), then skip finalization
            // for this instance.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Diese Methode gibt nicht verwaltete Ressourcenobjekte frei, die nicht für das Zurücksetzen oder Freigeben
        /// von Speicherplatz markiert sind.
        /// </summary>
        /// <param name="disposing"><b>true</b>, um sowohl verwaltete als auch nicht verwaltete Ressourcen freizugeben;
        /// <b>false</b>, um nur nicht verwaltete Ressourcen freizugeben.</param>
        protected override void Dispose(bool disposing)
        {
            // No resources of this class's own are released here; the call is passed on to
            // ViewModelBase.
            base.Dispose(disposing);
        }
        #endregion
        #endregion
    }
}
