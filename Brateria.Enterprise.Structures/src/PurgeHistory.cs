/*
 * A serializable record of one purge run: whether it succeeded, a note, when it ran, and how many
 * records and files were removed.
 */
using Brateria.Enterprise.Common.Structures;
using System;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Structures
{
    [Serializable]
    public class PurgeHistory
    {
        public PurgeHistory()
        {
            // The note starts as an empty string rather than null.
            PurgeNote = "";
        }

        public int Id { set; get; }

        public bool PurgeSuccess { set; get; }

        [StringLength(1000, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 1000 characters")
        ]public string PurgeNote { set; get; }

        public DateTime LastPurge  { set; get; }

        public int RecordsPurged { get; set; }

        public int FilesPurged { get; set; }

    }
}
