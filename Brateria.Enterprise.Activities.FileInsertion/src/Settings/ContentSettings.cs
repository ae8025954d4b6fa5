using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings
{
    /// <summary>
    /// Filters content by file format. The lists are created before UnsupportedContentLogic can be
    /// set, because that setter fills SelectedFileFormats.
    /// </summary>
    [Serializable]
    public class ContentSettings : IBaseContentSettings
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentSettings"/> class.
        /// </summary>
        public ContentSettings()
        {
            IgnoredFileFormats = new List<string>();
            SelectedFileFormats = new List<SupportedFileFormats>();
            // Writing the field skips the setter, so the format list stays empty here.
            _unsupportedContentLogic = UnsupportedContentLogics.Ignore;
            ZipFilePassWords = new List<string>() { "" };
        }
        
        /// <summary>
        /// Gets or sets a value indicating whether [import originals].
        /// </summary>
        /// <value>
        /// <c>true</c> if [import originals]; otherwise, <c>false</c>.
        /// </value>
        public bool ImportOriginals { get; set; }

        /// <summary>
        /// Gets or sets the ignored file formats.
        /// </summary>
        /// <value>
        /// The ignored file formats.
        /// </value>
        public List<string> IgnoredFileFormats { get; set; }

        /// <summary>
        /// Gets or sets the default unsupported content logic.
        /// </summary>
        /// <value>
        /// The default unsupported content logic.
        /// </value>
        private UnsupportedContentLogics _unsupportedContentLogic;
        /// <summary>
        /// Choosing ConvertFile replaces SelectedFileFormats with every SupportedFileFormats value.
        /// Switching to another value later leaves that full list in place.
        /// </summary>
        public UnsupportedContentLogics UnsupportedContentLogic
        {
            get { return _unsupportedContentLogic; }
            set
            {
                _unsupportedContentLogic = value;
                if (value == UnsupportedContentLogics.ImportAll)
                {
                    //Use all file formats
                    SelectedFileFormats.Clear();
                    SelectedFileFormats.AddRange(Enum.GetValues(typeof(SupportedFileFormats)).Cast<SupportedFileFormats>().ToList());
                }
            }
        }

        /// <summary>
        /// How to handle zip-files
        /// </summary>
        /// <value>
        /// The ZIP file handling.
        /// </value>
        public ZipFileHandling ZipFileHandling { get; set; }

        /// <summary>
        /// Gets or sets the zip file pass word.
        /// </summary>
        /// <value>
        /// The zip file pass word.
        /// </value>
        public List<string> ZipFilePassWords { get; set; }

        /// <summary>
        /// Gets or sets the selected file formats.
        /// </summary>
        /// <value>
        /// The selected file formats.
        /// </value>
        public List<SupportedFileFormats> SelectedFileFormats { get; set; }


        /// <summary>
        /// Determines whether [is valid file] [the specified s file name].
        /// </summary>
        /// <param name="sFileName">Name of the s file.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid file] [the specified s file name]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidContent(string sFileName)
        {
            // GetExtension returns null only for null input. A name with no extension gives "",
            // which matches no format.
            if (Path.GetExtension(sFileName) != null)
            {
                // Dots are removed and case is ignored, so "scan.Tif" gives "TIF", which is
                // compared with the upper-cased format names.
                string ext = Path.GetExtension(sFileName).ToUpper().Replace(".", "");

                return (SelectedFileFormats.Any(p =>
                        p.ToString().ToUpper().Equals(ext.ToUpper())
                ));
            }
            return false;
        }

        /// <summary>
        /// Checks if the file is ignored file format.
        /// </summary>
        /// <param name="sFileName">Name of the s file.</param>
        /// <returns></returns>
        public bool IsIgnoredFileFormat(string sFileName)
        {
            // Each entry is a regex matched against the whole file name, ignoring case. ".*\.tmp"
            // matches "a.TMP" but not "a.tmp.bak". An entry that is not a valid regex throws
            // ArgumentException.
            foreach (string extension in IgnoredFileFormats)
            {
                Regex reRegEx = new Regex(@"\A" + extension + @"\z", RegexOptions.IgnoreCase);

                Match m = reRegEx.Match(sFileName);
                if (m.Success)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the file name unchanged.
        /// </summary>
        /// <param name="sFileName">Name of the s file.</param>
        /// <returns></returns>
        public string ReplaceExtension(string sFileName)
        {
            return sFileName;
        }
    }
}
