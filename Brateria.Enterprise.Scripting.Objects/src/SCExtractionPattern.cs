/*
 * Lets scripts read and edit an existing extraction pattern. Every property passes straight
 * through to the wrapped IExtractionPattern, so changes land on the pattern itself. Instances come
 * only from the object constructor, because the parameterless one always throws.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCExtractionPattern
    {
        internal IExtractionPattern Pattern;
        /// <summary>
        /// Throws on every call, so scripts cannot build an empty wrapper.
        /// </summary>
        public SCExtractionPattern()
        {
            throw new NotImplementedException("New extraction patterns cannot be created. Use Batch.GenerateExtractionPattern() instead");
        }
        /// <summary>
        /// A non-pattern argument leaves Pattern null through the as cast, and the first property
        /// access then throws.
        /// </summary>
        public SCExtractionPattern(Object o)
        {
            Pattern = o as IExtractionPattern;
        }

        public String Description { get { return Pattern.Description; } set { Pattern.Description = value; } } 
        public Boolean Enabled { get { return Pattern.Enabled; } set { Pattern.Enabled = value; } } 
        public Boolean IgnoreCase { get { return Pattern.IgnoreCase; } set { Pattern.IgnoreCase = value; } } 
        public String IgnoreChars { get { return Pattern.IgnoreChars; } set { Pattern.IgnoreChars = value; } } 
        public Boolean IgnoreSpaces { get { return Pattern.IgnoreSpaces; } set { Pattern.IgnoreSpaces = value; } } 
        public String SearchPattern { get { return Pattern.SearchPattern; } set { Pattern.SearchPattern = value; } } 
        public Boolean WholeWord { get { return Pattern.WholeWord; } set { Pattern.WholeWord = value; } } 
        public Int32 Weight { get { return Pattern.Weight; } set { Pattern.Weight = value; } }
        /// <summary>
        /// Returns the pattern's own list, so adding or removing entries edits the pattern without
        /// calling the setter.
        /// </summary>
        public List<KeyValuePair<String, String>> Substitutions { get { return Pattern.Substitutions; } set { Pattern.Substitutions = value; } }
        public Guid DictionaryId { get { return Pattern.DictionaryId; } set { Pattern.DictionaryId = value; } } 
    }
}
