/*
 * Serializable field whose key has its double quotes stripped on construction; SearchValue and
 * ResultValue both fall back to that key.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Common.Structures
{
    [Serializable()]
    public class LocalDbField
    {
        private string _searchValue;
        private string _resultValue;

        /// <summary>
        /// A null key throws NullReferenceException at the Replace call; every double quote is
        /// removed, and IsReplaced starts true.
        /// </summary>
        public LocalDbField(string key)
        {
            Key = key.Replace("\"", "");
            IsReplaced = true;
        }

        public string Key{ get; set; }
       
        public string SearchValue
        {
            get
            {
                return _searchValue ?? Key;
            }
            set
            {
                _searchValue = value;
            }
        }

        /// <summary>
        /// While IsReplaced is true, which the constructor sets, this returns Key, and any assigned
        /// value stays hidden until IsReplaced is cleared.
        /// </summary>
        public string ResultValue
        {
            get
            {
                return IsReplaced ? Key : _resultValue;
            }
            set
            {
                _resultValue = value;
            }
        }

        public bool IsFound { get; set; }
        public bool IsReplaced { get; set; }
        public List<IAlternative> Alternatives { get; set; }
        
    }
}
