/*
 * Serializable record holding a confidence value and a field list that starts empty.
 */
using System;
using System.Collections.Generic;


namespace Brateria.Enterprise.Common.Structures
{
    [Serializable()]
    public class LocalDbData
    {
        private string _recordId;
        public LocalDbData()
        {
            Fields = new List<LocalDbField>();
        }

        public double Confidence { get; set; }
        public List<LocalDbField> Fields { get; set; }
        /// <summary>
        /// Falls back to Index as text when no id was set: with Index 3 and no RecordId assigned,
        /// it reads "3".
        /// </summary>
        public string RecordId { get { return _recordId ?? Index.ToString(); } set { _recordId = value; } }
        public int Index { get; set; }
    }
}
