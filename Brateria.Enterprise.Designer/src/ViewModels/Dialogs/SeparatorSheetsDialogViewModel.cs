/*
 * Backs a dialog that builds a barcode separator sheet as a PDF and opens either the sheet or the
 * folder that holds it. The constructor seeds the three bound properties with defaults, and the
 * two commands both resolve the project's "Separators" subfolder, creating it on demand.
 * Generating reads the backing fields, not the properties, builds a file name from the document
 * type and barcode text, asks before overwriting, and then hands the file to the shell.
 */
using System.Linq;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class SeparatorSheetsDialogViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Backing field for BarcodeType, passed directly to the generator when a sheet is built.
        /// </summary>
        private Activities.Annotations.Settings.AnnotationBarcodeTypes _barcodeType;

        private string _barcodeText;

        private string _documentType;

        private System.Collections.ObjectModel.ObservableCollection<Activities.Annotations.Settings.AnnotationBarcodeTypes> _barcodeTypesList;

        private DelegateCommand _generateSeparatorCommand;

        private DelegateCommand _openSeparatorFolderCommand;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SeparatorSheetsDialogViewModel"/> class.
        /// </summary>
        public SeparatorSheetsDialogViewModel()
        {
            // Assigned through the properties so bound controls receive change notifications for
            // the defaults.
            BarcodeType = Activities.Annotations.Settings.AnnotationBarcodeTypes.Code128;
            BarcodeText = "111111";
            DocumentType = "DOCUMENT";
        }

        #region IDefinition Members

        #region Properties

        public Activities.Annotations.Settings.AnnotationBarcodeTypes BarcodeType
        {
            get { return _barcodeType; }
            set
            {
                _barcodeType = value;
                OnPropertyChanged(nameof(BarcodeType));
            }
        }

        public string BarcodeText
        {
            get { return _barcodeText; }
            set
            {
                _barcodeText = value;
                OnPropertyChanged(nameof(BarcodeText));
            }
        }

        public string DocumentType
        {
            get { return _documentType; }
            set
            {
                _documentType = value;
                OnPropertyChanged(nameof(DocumentType));
            }
        }

        /// <summary>
        /// Built lazily on first read and then reused, so the choice list holds exactly these five
        /// barcode types.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<Activities.Annotations.Settings.AnnotationBarcodeTypes> BarcodeTypesList
        {
            get
            {
                _barcodeTypesList ??= [
                    Activities.Annotations.Settings.AnnotationBarcodeTypes.Qr,
                    Activities.Annotations.Settings.AnnotationBarcodeTypes.DataMatrix,
                    Activities.Annotations.Settings.AnnotationBarcodeTypes.Code128,
                    Activities.Annotations.Settings.AnnotationBarcodeTypes.Pdf417,
                    Activities.Annotations.Settings.AnnotationBarcodeTypes.Code39Standard,
                ];

                return _barcodeTypesList;
            }
        }

        #endregion

        #region Commands

        public DelegateCommand GenerateSeparatorCommand
        {
            get
            {
                // Created once and cached, and it can always execute.
                _generateSeparatorCommand ??= new DelegateCommand(delegate (object p) { GenerateSeparator(); },
                    delegate (object p) { return (true); });

                return _generateSeparatorCommand;
            }
        }

        public DelegateCommand OpenSeparatorFolderCommand
        {
            get
            {
                _openSeparatorFolderCommand ??= new DelegateCommand(delegate (object p) { OpenSeparatorFolder(); },
                    delegate (object p) { return (true); });

                return _openSeparatorFolderCommand;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// The whole sequence runs inside a try, so any failure ends up in an error popup that
        /// includes the exception message instead of escaping the command. That covers folder
        /// creation, name cleaning, generation and the shell launch.
        /// </summary>
        protected void GenerateSeparator()
        {
            try
            {
                var separatorFolder = System.IO.Path.Combine(Common.Global.LoadedProjectFolder, "Separators");
                if (!System.IO.Directory.Exists(separatorFolder))
                {
                    System.IO.Directory.CreateDirectory(separatorFolder);
                }

                bool generateFile = true;
                // With the defaults this gives "Separator_DOCUMENT_111111.pdf", and a text such as
                // "A/B" becomes "AB" because invalid file-name characters are dropped.
                string separatorFile = System.IO.Path.Combine(separatorFolder, "Separator_" + RemoveInvalidPathChars(_documentType) + "_" +RemoveInvalidPathChars(_barcodeText) + ".pdf");
                if (System.IO.File.Exists(separatorFile))
                {
                    // A declined confirmation leaves generateFile false, so the existing PDF is
                    // neither regenerated nor opened.
                    generateFile = Common.UI.Gui.MessageHandler.SendConfirm(Properties.Resources.SeparatorSheets_GenerateSeparatorSheet, Properties.Resources.SeparatorSheets_SeparatorFileExists);
                }

                if (generateFile)
                {
                    var separatorGenerator = new Activities.Annotations.SeparatorSheetGenerator();
                    separatorGenerator.GenerateSeparator(_barcodeType, _barcodeText, _documentType, separatorFile);

                    // UseShellExecute lets the operating system open the PDF in its associated
                    // viewer.
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = separatorFile,
                        UseShellExecute = true
                    };

                    System.Diagnostics.Process.Start(startInfo);
                }
            }
            catch (System.Exception ex)
            {
                Common.UI.Gui.MessageHandler.SendPopupError(Properties.Resources.Message_GenerateSeparator_Title, string.Format(Properties.Resources.Message_Error_GenerateSeparator, ex.Message));
            }
        }

        /// <summary>
        /// This has no try/catch, so an exception from directory creation or the shell launch
        /// propagates to the command's caller.
        /// </summary>
        private void OpenSeparatorFolder()
        {
            var separatorFolder = System.IO.Path.Combine(Common.Global.LoadedProjectFolder, "Separators");
            if (!System.IO.Directory.Exists(separatorFolder))
            {
                System.IO.Directory.CreateDirectory(separatorFolder);
            }

            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = separatorFolder,
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(startInfo);
        }

        /// <summary>
        /// Copies each character not returned by GetInvalidFileNameChars into the result, so a
        /// string made only of invalid characters yields "". A null argument throws when the
        /// foreach runs, and GenerateSeparator catches and reports that.
        /// </summary>
        private string RemoveInvalidPathChars(string s)
        {
            string resultString = "";
            var invalidChars = System.IO.Path.GetInvalidFileNameChars();
            foreach (char c in s)
            {
                if (!invalidChars.Contains(c))
                {
                    resultString += c;
                }
            }

            return resultString;
        }

    }
}
