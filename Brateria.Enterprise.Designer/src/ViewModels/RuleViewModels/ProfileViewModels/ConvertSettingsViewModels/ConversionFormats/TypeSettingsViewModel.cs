/*
 * Binds the per-format conversion options in a TypeSettings object to the view. Most properties
 * pass straight through to BaseSettings and raise a change notification on every set. The password
 * setter and the visibility getters depend on the parent, which they cast to
 * ConvertSettingsViewModel and whose SelectedFileFormatAdded they read. The parent must therefore
 * be that type and have a selected format. The visibility values are computed on every read, and
 * this class raises no change notification for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Activities.FileConverter.Settings.ConversionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels.ConversionFormats
{
    public class TypeSettingsViewModel : TreeViewItemViewModel
    {
        public TypeSettingsViewModel(TypeSettings settings, TreeViewItemViewModel parent) : base(parent)
        {
            BaseSettings = settings;
        }

        //################################
        //--- Public Member for Binding
        //################################

        public TypeSettings BaseSettings { get; set; }

        // xml ubl to pdf
        public bool XmlUblToPdf
        {
            // The bound name XmlUblToPdf maps onto the model's XmlUblToImage flag.
            get { return BaseSettings.XmlUblToImage; }
            set
            {
                BaseSettings.XmlUblToImage = value;
                OnPropertyChanged("XmlUblToPdf");
            }
        }

        //--- Excel

        public ScalingFormats ScalingFormat
        {
            // The Excel options below are plain pass-throughs to BaseSettings with no range checks
            // here.
            get { return BaseSettings.ExcelScalingFormat; }
            set
            {
                BaseSettings.ExcelScalingFormat = value;
                OnPropertyChanged("ScalingFormat");
            }
        }

        public bool ExcelAutofitColumns
        {
            get { return BaseSettings.ExcelAutofitColumns; }
            set
            {
                BaseSettings.ExcelAutofitColumns = value;
                OnPropertyChanged("ExcelAutofitColumns");
            }
        }

        public bool ExcelDeleteBlankColumns
        {
            get { return BaseSettings.ExcelDeleteBlankColumns; }
            set
            {
                BaseSettings.ExcelDeleteBlankColumns = value;
                OnPropertyChanged("ExcelDeleteBlankColumns");
            }
        }

        public bool ExcelCreateSubDocuments
        {
            get { return BaseSettings.ExcelCreateSubDocuments; }
            set
            {
                BaseSettings.ExcelCreateSubDocuments = value;
                OnPropertyChanged("ExcelCreateSubDocuments");
            }
        }
        public int ExcelThrowErrorBelowA3Scale
        {
            get { return BaseSettings.ExcelThrowErrorBelowA3Scale; }
            set
            {
                BaseSettings.ExcelThrowErrorBelowA3Scale = value;
                OnPropertyChanged("ExcelThrowErrorBelowA3Scale");
            }

        }
        public int ExcelThrowErrorOnMaxPages
        {
            get { return BaseSettings.ExcelThrowErrorOnMaxPages; }
            set
            {
                BaseSettings.ExcelThrowErrorOnMaxPages = value;
                OnPropertyChanged("ExcelThrowErrorOnMaxPages");
            }

        }

        public bool ExcelMergeSheets
        {
            get { return BaseSettings.ExcelMergeSheets; }
            set
            {
                BaseSettings.ExcelMergeSheets = value;
                OnPropertyChanged("ExcelMergeSheets");
            }

        }

        // Passwords
        public string Password
        {
            // The setter has no getter. It splits the input on ";;" and drops empty pieces, so
            // "a;;b;;;;c" becomes a, b and c. The result replaces the password list for the
            // parent's current format family, and it is written only to that family. Formats
            // outside these cases are ignored.
            set
            {
                var words = value.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);

                var format = (Parent as ConvertSettingsViewModel).SelectedFileFormatAdded.Format;
                switch (format)
                {
                    case SupportedFileFormats.PDF:
                    case SupportedFileFormats.PDFSigned:
                    case SupportedFileFormats.PDFProtected:
                    case SupportedFileFormats.PDFText:
                        BaseSettings.PdfPassWords.Clear();
                        foreach (string word in words)
                        {
                            BaseSettings.PdfPassWords.Add(word);
                        }
                        break;
                    case SupportedFileFormats.XLS:
                    case SupportedFileFormats.XLSX:
                    case SupportedFileFormats.XLSM:
                        BaseSettings.ExcelPassWords.Clear();
                        foreach (string word in words)
                        {
                            BaseSettings.ExcelPassWords.Add(word);
                        }
                        break;
                    case SupportedFileFormats.DOC:
                    case SupportedFileFormats.DOCX:
                        BaseSettings.WordPassWords.Clear();
                        foreach (string word in words)
                        {
                            BaseSettings.WordPassWords.Add(word);
                        }
                        break;
                    case SupportedFileFormats.PPT:
                    case SupportedFileFormats.PPTX:
                    case SupportedFileFormats.POT:
                        BaseSettings.PptPassWords.Clear();
                        foreach (string word in words)
                        {
                            BaseSettings.PptPassWords.Add(word);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        public Visibility ScalingVisibility
        {
            get
            {
                // Shown only when the parent's selected format is CSV, XLS or XLSX.
                List<SupportedFileFormats> visibleFileTypes =
                    new List<SupportedFileFormats>() { SupportedFileFormats.CSV, SupportedFileFormats.XLS, SupportedFileFormats.XLSX };

                if (visibleFileTypes.Contains((Parent as ConvertSettingsViewModel).SelectedFileFormatAdded.Format))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility DecryptionVisibility
        {
            get
            {
                // Lists the same formats whose passwords the Password setter stores, so the
                // decryption input appears only where a password can be kept.
                List<SupportedFileFormats> visibleFileTypes =
                    new List<SupportedFileFormats>() { SupportedFileFormats.DOCX, SupportedFileFormats.XLSX, SupportedFileFormats.PPTX,
                        SupportedFileFormats.DOC, SupportedFileFormats.XLS, SupportedFileFormats.PPT,  SupportedFileFormats.PDF,
                        SupportedFileFormats.PDFSigned, SupportedFileFormats.PDFProtected, SupportedFileFormats.PDFText, SupportedFileFormats.DOCX,
                        SupportedFileFormats.XLSM, SupportedFileFormats.PPTX, SupportedFileFormats.POT};

                if (visibleFileTypes.Contains((Parent as ConvertSettingsViewModel).SelectedFileFormatAdded.Format))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public Visibility XmlVisibility
        {
            get
            {
                // Shown only when the selected format is XML, which is where the XmlUblToPdf
                // option applies.
                if ((Parent as ConvertSettingsViewModel).SelectedFileFormatAdded.Format == SupportedFileFormats.XML)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public IEnumerable<KeyValuePair<string, string>> ScalingFormatsList
        {
            get
            {
                return EnumHelper.GetAllValuesAndDescriptions<ScalingFormats>();
            }
        }
    }
}
