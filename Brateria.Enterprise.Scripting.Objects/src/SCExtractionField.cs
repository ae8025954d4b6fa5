/*
 * Gives scripts a read-only view of an extraction field definition held behind the
 * IExtractionField interface. Enum properties are cast by number from the underlying values.
 * Locator wraps the field's locator in a new SCLocator on each read.
 */
using System;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCExtractionField
    {
        public enum FieldTypes { Document, Batch }
        /// <summary>
        /// The explicit numbers are what the casts in SearchType and TargetType rely on, so they
        /// must match the values stored on the field.
        /// </summary>
        public enum SearchTypes { ImportField = -2, FixedValue = -1, BarcodeLocator = 0, FormatLocator = 1, TableLocator = 2, ZoneLocator = 3, DatabaseLocator = 4 }
        public enum TargetTypes { All = -1, Documents = 0, Body = 1, Subject = 2, BodyAndSubject = 3 }
       
        internal IExtractionField ExtractionField;
        public String DefaultValue { get { return ExtractionField.DefaultValue; } } 
        public String Description { get { return ExtractionField.Description; } } 
        public Boolean DistinctValues { get { return ExtractionField.DistinctValues; } } 
        /// <summary>
        /// Cast by number, so Document must stay 0 and Batch 1 to match the underlying field type
        /// values.
        /// </summary>
        public FieldTypes FieldType { get { return (FieldTypes)ExtractionField.FieldType; } } 
        public String FixedValue { get { return ExtractionField.DefaultValue; } } 
        public Guid Id { get { return ExtractionField.Id; } } 
        public Boolean IsRequired { get { return ExtractionField.IsRequired; } } 
        public SCLocator Locator { get { return new SCLocator() { Locator = ExtractionField.Locator }; } } 
        /// <summary>
        /// Reads through LocatorField, so this throws when the field has no LocatorField object
        /// instead of returning null.
        /// </summary>
        public String LocatorFieldName { get { return ExtractionField.LocatorField.Name; } } 
        public Guid LocatorId { get { return ExtractionField.LocatorId; } } 
        public Int32 MaxAlternatives { get { return ExtractionField.MaxAlternatives; } } 
        public String Name { get { return ExtractionField.Name; } } 
        public SearchTypes SearchType { get { return (SearchTypes)ExtractionField.SearchType; } } 
        public TargetTypes TargetType { get { return (TargetTypes)ExtractionField.TargetType; } } 
        public Int32 AlternativeIndex { get { return ExtractionField.AlternativeIndex; } }
        public Boolean MergeAlternatives { get { return ExtractionField.MergeAlternatives; } }
    }
}
