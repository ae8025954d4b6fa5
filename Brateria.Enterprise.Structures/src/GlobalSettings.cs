/*
 * A serializable settings record with an integer Id and eighteen caption strings: five numbered
 * process-tag captions and one description caption for each suffix group NL, EN and FR.
 */
using Brateria.Enterprise.Common.Structures;
using System;

namespace Brateria.Enterprise.Structures
{
    [Serializable]
    public class GlobalSettings
    {
        /// <summary>
        /// No constructor sets any caption, so every caption stays null until it is assigned.
        /// </summary>
        public int Id { set; get; }

        public string CaptionProcessTag1NL { get; set; }

        public string CaptionProcessTag2NL { get; set; }
        public string CaptionProcessTag3NL { get; set; }

        public string CaptionProcessTag4NL { get; set; }

        public string CaptionProcessTag5NL { get; set; }

        public string CaptionProcessTagDesriptionNL { get; set; }

        /// <summary>
        /// The EN group follows the same layout as the NL group: tags 1 to 5, then the description
        /// caption.
        /// </summary>
        public string CaptionProcessTag1EN { get; set; }

        public string CaptionProcessTag2EN { get; set; }

        public string CaptionProcessTag3EN { get; set; }

        public string CaptionProcessTag4EN { get; set; }

        public string CaptionProcessTag5EN { get; set; }

        public string CaptionProcessTagDesriptionEN { get; set; }


        public string CaptionProcessTag1FR { get; set; }

        public string CaptionProcessTag2FR { get; set; }

        public string CaptionProcessTag3FR { get; set; }

        public string CaptionProcessTag4FR { get; set; }

        public string CaptionProcessTag5FR { get; set; }

        public string CaptionProcessTagDesriptionFR { get; set; }



    }
}
