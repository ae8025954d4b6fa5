namespace Brateria.Enterprise.Activities.FileConverter
{
    using System.Collections.Generic;

    /// <summary>
    /// Class for converter command line
    /// </summary>
    public class ConversionCmdLine
    {
        private List<string> _fileTypes;
        private string _cmdLine;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConversionCmdLine()
        {
            // Starts empty so FileTypes is never null unless a caller assigns null through the
            // setter.
            _fileTypes = new List<string>();
        }

        /// <summary>
        /// Gets or sets file types
        /// </summary>
        public List<string> FileTypes
        {
            get { return _fileTypes; }
            // Replaces the list reference rather than copying its contents.
            set { _fileTypes = value; }
        }

        /// <summary>
        /// Gets or sets command line string
        /// </summary>
        public string CmdLine
        {
            get { return _cmdLine; }
            set { _cmdLine = value; }
        }
    }
}
