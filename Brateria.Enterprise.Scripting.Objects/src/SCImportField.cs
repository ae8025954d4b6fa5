/*
 * Wraps an ImportField as a read-only name and value pair for scripts.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;


namespace Brateria.Enterprise.Scripting.Objects
{
    
    public class SCImportField
    {
        internal ImportField Field;

        /// <summary>
        /// Leaves Field null; other wrappers in this assembly fill it through an object
        /// initializer, as SCDocument.ImportFields does.
        /// </summary>
        public SCImportField() { }

        public SCImportField(string name, string value) 
        {
            Field = new ImportField(name, value);
        }

        public String Name { get { return Field.Name; } } 
        public String Value { get { return Field.Value; } } 
    }
}
