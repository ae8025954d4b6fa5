/*
 * Wraps an alternative so scripts can read and edit it. Almost every property reads or writes
 * straight through to the wrapped object, so a change made here is seen by anything else holding
 * that object. The parameterless constructor builds a new alternative, and the object constructor
 * adopts an existing one. Subfields are a separate list of named alternatives that are looked up
 * by name.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCAlternative
    {
        internal IAlternative Alternative;

        public object BaseObject => Alternative;

        public SCAlternative()
        {
            // A script-built alternative starts with IsValidationConfirmed set to true.
            Alternative = new Alternative() { IsValidationConfirmed = true };
        }

        public SCAlternative(object alt)
        {
            // If alt does not implement IAlternative, the cast yields null and every later
            // property access throws.
            Alternative = alt as IAlternative;
        }

        public List<SCAlternativeSubField> SubFields { get; set; }

        public int MediaIndex => Alternative.MediaIndex;

        public int PageIndex => Alternative.PageIndex;

        /// <summary>
        /// Each read returns a new SCZone wrapper around the same OCR line, or null when there is
        /// no line. Assigning null clears the line.
        /// </summary>
        public SCZone Zone { get => Alternative.Line != null ? new SCZone() { OcrLine = Alternative.Line } : null; set => Alternative.Line = value != null ? value.OcrLine : null; }

        public string FileNameFull => Alternative.FileNameFull;

        public string FileName => Alternative.FileName;

        public string Value { get => Alternative.Value; set => Alternative.Value = value; }

        public string DisplayValue { get => Alternative.DisplayValue; set => Alternative.DisplayValue = value; }

        public string DescriptionValue { get => Alternative.DescriptionValue; set => Alternative.DescriptionValue = value; }

        public string ErrDescription { get => Alternative.ErrDescription; set => Alternative.ErrDescription = value; }

        public bool IsValidationValid => Alternative.IsValidationValid;

        public bool? IsValidationRuleValid { get => Alternative.IsValidationRuleValid; set => Alternative.IsValidationRuleValid = value; }

        public bool IsValidationZoneInvalid { get => Alternative.IsValidationZoneInvalid; set => Alternative.IsValidationZoneInvalid = value; }

        public bool IsValidationConfirmed { get => Alternative.IsValidationConfirmed; set => Alternative.IsValidationConfirmed = value; }

        public bool IsValidationModified { get => Alternative.IsValidationModified; set => Alternative.IsValidationModified = value; }

        public bool IsValidationForced => Alternative.IsValidationForced;

        public bool IsValidationAlwaysValid => Alternative.IsValidationAlwaysValid;

        public bool IsValidationFieldRequired => Alternative.IsValidationFieldRequired;

        public double Confidence { get => Alternative.Confidence; set => Alternative.Confidence = value; }

        /// <summary>
        /// Returns the stored fill value multiplied by 100, so a stored 0.42 reads as 42.
        /// </summary>
        public double OmrFillPerc => Alternative.OmrFillPerc * 100;

        public int OffsetX => Alternative.OffsetX;

        public int OffsetY => Alternative.OffsetY;

        public string RecordIndex => Alternative.RecordIndex;

        public Guid RecordDatabaseId => Alternative.RecordDatabaseId;

        /// <summary>
        /// Throws ScriptException when no subfield list exists and also when no name matches. Names
        /// are compared ignoring case, and the first match wins if names repeat.
        /// </summary>
        public SCAlternativeSubField GetSubFieldByName(string name)
        {
            if(SubFields != null)
            {
                var sub = SubFields.FirstOrDefault(p => p.FieldName.Equals(name, StringComparison.InvariantCultureIgnoreCase));                
                if (sub != null)
                {
                    return sub;
                }
                else
                {
                    throw new ScriptException($"A subfield with name '{name}' does not exist for this alternative");
                }
            }
            else
            {
                throw new ScriptException("Subfields do not exist for this locator type");
            }
        }
    }

    /// <summary>
    /// Pairs a field name with its alternative. GetSubFieldByName matches on FieldName.
    /// </summary>
    public class SCAlternativeSubField
    {
        public string FieldName { get; set; }

        public SCAlternative Alternative { get; set; }
    }
}
