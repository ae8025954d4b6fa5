/*
 * Holds property-bag snapshots of alternatives, OCR lines and locators, plus an extraction field
 * that carries its locator. StoredAlternative.Capture copies an IAlternative property by property
 * and turns its lines into StoredLine objects. Restore reverses this and builds a concrete
 * Alternative whose OcrLine objects come from StoredLine.Restore. StoredLocator keeps only a
 * locator's id, name and type. The word and visual-detection lists are passed by reference in both
 * directions, so a snapshot and its source share them.
 */
using System;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services
{
    /// <summary>
    /// Its properties mirror IAlternative, so Capture and Restore must both change when a property
    /// is added.
    /// </summary>
    public sealed class StoredAlternative
    {
        public int MediaIndex { get; set; }
        public int PageIndex { get; set; }
        public string MatchedAnchorsString { get; set; }
        public string FileNameFull { get; set; }
        public string Value { get; set; }
        public string DisplayValue { get; set; }
        public string DescriptionValue { get; set; }
        public string TrainingInitialTemplate { get; set; }
        public Guid? TrainingInitialFieldId { get; set; }
        public double Confidence { get; set; }
        public double OmrFillPerc { get; set; }
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        public bool ForcePreventZoneRemovalShrink { get; set; }
        public double OriginalTop { get; set; }
        public double OriginalHeight { get; set; }
        public bool? IsValidationRuleValid { get; set; }
        public bool IsValidationZoneInvalid { get; set; }
        public bool IsValidationModified { get; set; }
        public bool IsValidationForced { get; set; }
        public bool IsValidationAlwaysValid { get; set; }
        public bool IsValidationConfirmed { get; set; }
        public bool IsValidationConfirmedInitial { get; set; }
        public bool IsValidationFieldRequired { get; set; }
        public string ErrDescription { get; set; }
        public string RecordIndex { get; set; }
        public Guid RecordDatabaseId { get; set; }
        public string SearchItemName { get; set; }
        /// <summary>
        /// Null when the captured line was null, because StoredLine.Capture maps null to null.
        /// </summary>
        public StoredLine Line { get; set; }
        public StoredLine TrainingInitialLine { get; set; }
        /// <summary>
        /// Set only when the captured source was a concrete Alternative.
        /// </summary>
        public List<VisualDetectionEvidence> VisualDetections { get; set; }

        /// <summary>
        /// Properties are copied one to one. When the source is an IAlternative that is not an
        /// Alternative, the as-cast gives null, so TrainingInitialLine becomes
        /// StoredLine.Capture(null), which is null, and VisualDetections is also null. A null
        /// source throws NullReferenceException on the first property read.
        /// </summary>
        public static StoredAlternative Capture(IAlternative source)
        {
            var target = new StoredAlternative
            {
                MediaIndex = source.MediaIndex,
                PageIndex = source.PageIndex,
                MatchedAnchorsString = source.MatchedAnchorsString,
                FileNameFull = source.FileNameFull,
                Value = source.Value,
                DisplayValue = source.DisplayValue,
                DescriptionValue = source.DescriptionValue,
                TrainingInitialTemplate = source.TrainingInitialTemplate,
                TrainingInitialFieldId = source.TrainingInitialFieldId,
                Confidence = source.Confidence,
                OmrFillPerc = source.OmrFillPerc,
                OffsetX = source.OffsetX,
                OffsetY = source.OffsetY,
                ForcePreventZoneRemovalShrink = source.ForcePreventZoneRemovalShrink,
                OriginalTop = source.OriginalTop,
                OriginalHeight = source.OriginalHeight,
                IsValidationRuleValid = source.IsValidationRuleValid,
                IsValidationZoneInvalid = source.IsValidationZoneInvalid,
                IsValidationModified = source.IsValidationModified,
                IsValidationForced = source.IsValidationForced,
                IsValidationAlwaysValid = source.IsValidationAlwaysValid,
                IsValidationConfirmed = source.IsValidationConfirmed,
                IsValidationConfirmedInitial = source.IsValidationConfirmedInitial,
                IsValidationFieldRequired = source.IsValidationFieldRequired,
                ErrDescription = source.ErrDescription,
                RecordIndex = source.RecordIndex,
                RecordDatabaseId = source.RecordDatabaseId,
                SearchItemName = source.SearchItemName,
                Line = StoredLine.Capture(source.Line),
                TrainingInitialLine = StoredLine.Capture((source as Alternative)?.TrainingInitialLine),
                VisualDetections = (source as Alternative)?.VisualDetections
            };
            return target;
        }

        /// <summary>
        /// Always builds an Alternative, whatever type was captured, and sets the line through its
        /// lowercase line member. The null-conditional calls keep a missing Line or
        /// TrainingInitialLine null. VisualDetections is handed over as the same list instance.
        /// </summary>
        public IAlternative Restore()
        {
            return new Alternative
            {
                line = Line?.Restore(),
                MediaIndex = MediaIndex,
                PageIndex = PageIndex,
                MatchedAnchorsString = MatchedAnchorsString,
                FileNameFull = FileNameFull,
                Value = Value,
                DisplayValue = DisplayValue,
                DescriptionValue = DescriptionValue,
                TrainingInitialTemplate = TrainingInitialTemplate,
                TrainingInitialFieldId = TrainingInitialFieldId,
                Confidence = Confidence,
                OmrFillPerc = OmrFillPerc,
                OffsetX = OffsetX,
                OffsetY = OffsetY,
                ForcePreventZoneRemovalShrink = ForcePreventZoneRemovalShrink,
                OriginalTop = OriginalTop,
                OriginalHeight = OriginalHeight,
                IsValidationRuleValid = IsValidationRuleValid,
                IsValidationZoneInvalid = IsValidationZoneInvalid,
                IsValidationModified = IsValidationModified,
                IsValidationForced = IsValidationForced,
                IsValidationAlwaysValid = IsValidationAlwaysValid,
                IsValidationConfirmed = IsValidationConfirmed,
                IsValidationConfirmedInitial = IsValidationConfirmedInitial,
                IsValidationFieldRequired = IsValidationFieldRequired,
                ErrDescription = ErrDescription,
                RecordIndex = RecordIndex,
                RecordDatabaseId = RecordDatabaseId,
                SearchItemName = SearchItemName,
                TrainingInitialLine = TrainingInitialLine?.Restore(),
                VisualDetections = VisualDetections
            };
        }
    }

    /// <summary>
    /// A pair of strings with no behavior of its own.
    /// </summary>
    public sealed class StoredDynamicField
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public sealed class StoredLine
    {
        public string Text { get; set; }
        public double BaseWeight { get; set; }
        /// <summary>
        /// Starts as an empty list, but Capture overwrites it with the source line's list, which
        /// may be null.
        /// </summary>
        public List<OcrWord> Words { get; set; } = new List<OcrWord>();

        /// <summary>
        /// Returns null for a null line, so optional lines can be captured without a check. Words
        /// is assigned rather than copied, so the snapshot and the OcrLine share one list.
        /// </summary>
        public static StoredLine Capture(OcrLine line)
        {
            return line == null ? null : new StoredLine
            {
                Text = line.Text,
                BaseWeight = line.BaseWeight,
                Words = line.Words
            };
        }

        /// <summary>
        /// Builds a new OcrLine from the three stored values and passes the same Words list
        /// through, as Capture does.
        /// </summary>
        public OcrLine Restore()
        {
            return new OcrLine
            {
                Text = Text,
                BaseWeight = BaseWeight,
                Words = Words
            };
        }
    }

    public sealed class StoredLocator
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public LocatorTypes Type { get; set; }

        /// <summary>
        /// Reads the id and name through the IGuidIdentified and ISettingsObject casts, so a
        /// locator that lacks either interface throws InvalidCastException. A null locator throws
        /// NullReferenceException.
        /// </summary>
        public static StoredLocator Capture(ILocator locator)
        {
            return new StoredLocator
            {
                Id = ((IGuidIdentified)locator).Id,
                Name = ((ISettingsObject)locator).Name,
                Type = locator.LocatorType
            };
        }

        /// <summary>
        /// Produces a PublishedLocator holding only the three stored values, not the locator
        /// instance that was captured.
        /// </summary>
        public PublishedLocator Restore()
        {
            return new PublishedLocator
            {
                Id = Id,
                Name = Name,
                Type = Type
            };
        }
    }

    /// <summary>
    /// An ExtractionField that also carries its locator, locator field and target type as settable
    /// properties.
    /// </summary>
    public sealed class PublishedExtractionField : ExtractionField
    {
        public ILocator Locator { get; set; }
        public ILocatorField LocatorField { get; set; }
        public TargetTypes TargetType { get; set; }
    }
}
