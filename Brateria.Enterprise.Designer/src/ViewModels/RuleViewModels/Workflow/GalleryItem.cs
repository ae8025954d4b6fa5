/*
 * A palette entry pairing a shape geometry with an activity type, shown under a readable header.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Common;
using System;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow
{
    public class GalleryItem
    {
        public Geometry Geometry { get; set; }

        public string Header
        {
            get
            {
                // Inserts a space at each word boundary of the enum name: "CompletionError"
                // becomes "Completion Error", and "PiiError" becomes "Pii Error".
                var r = new Regex("(?<=[A-Z])(?=[A-Z][a-z])|(?<=[^A-Z])(?=[A-Z])|(?<=[A-Za-z])(?=[^A-Za-z])", RegexOptions.IgnorePatternWhitespace);

                return r.Replace(ActivityType.ToString(), " ");
            }
        }
        public ActivityTypes ActivityType { get; set; }

        public string Content { get; set; }
    }
}
