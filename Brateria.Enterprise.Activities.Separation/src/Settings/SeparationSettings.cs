/*
 * Holds the settings of a document separation activity and saves them to XML and loads them back.
 * The chosen SeparationType decides which strategy object sits in SeparationTypeObject. Saving
 * writes the shared fields and then the strategy's own element. Loading sets the type first, so
 * the matching strategy exists before its child element is read. Validation, component-id lookups
 * and copy-paste storage are forwarded to the strategy, and child enumeration yields the base
 * profile's components as well as the strategy's.
 */
using Brateria.Enterprise.Activities.Separation.Settings.SeparationType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Brateria.Enterprise.Activities.Separation.Settings
{
    [Serializable]
    public class SeparationSettings : SettingsProfile
    {
        /// <summary>
        /// Backing field for SeparationType; the property setter is what keeps it matched with
        /// SeparationTypeObject.
        /// </summary>
        private SeparationTypes _separationType;

        /// <summary>
        /// The SeparationPosition setter resets this to false for any position other than Before,
        /// so assign it after the position.
        /// </summary>
        [ConfigurationHelp("Removes the first page when it is used as a separator. This option is available only when separation occurs before the separator page.", DependsOn = nameof(SeparationPosition))]
        public bool RemoveFirstPageSeparator { get; set; }
        [ConfigurationHelp("Selects fixed, locator-based, complex-pattern, or media-based document separation.")]
        public SeparationTypes SeparationType
        {
            get { return _separationType; }
            set
            {
                // Every assignment, even of the current value, replaces the strategy with a new
                // default instance and discards its settings, so set the type before configuring
                // SeparationTypeObject.
                _separationType = value;
                switch (_separationType)
                {
                    case SeparationTypes.Locator:
                        SeparationTypeObject = new SeparationTypeLocator();
                        break;
                    case SeparationTypes.Fixed:
                        SeparationTypeObject = new SeparationTypeFixed();
                        break;
                    case SeparationTypes.Complex:
                        SeparationTypeObject = new SeparationTypePattern();
                        break;
                    case SeparationTypes.Media:
                        SeparationTypeObject = new SeparationTypeMedia();
                        break;
                    default:
                        // Reached when a cast integer falls outside 0 to 3, for example a saved
                        // SeparationType of 7 loaded from XML.
                        throw new Exception("Unknown separation type: " + _separationType.ToString());
                }
            }
        }
        /// <summary>
        /// The constructor makes this a SeparationTypeFixed, and the members below dereference it
        /// without a null check.
        /// </summary>
        public ActivityProcessType SeparationTypeObject { get; set; }

        [ConfigurationHelp("Controls whether an empty media item removes the document or generates an error.")]
        public EmptyMediaHandling EmptyMediaHandling { get; set; }

        [ConfigurationHelp("Splits media without creating additional document separations.")]
        public bool IsSplitMediaOnly { get; set; }

        private SeparationPositions _separationPosition;
        [ConfigurationHelp("Places a separation before, after, or on both sides of the separator page.")]
        public SeparationPositions SeparationPosition
        {
            get
            {
                return _separationPosition;
            }
            set
            {
                _separationPosition = value;
                // Any value but Before clears RemoveFirstPageSeparator: assigning After (1) or
                // Both (2) sets it to false, while Before leaves it as it was.
                if (value != SeparationPositions.Before)
                {
                    RemoveFirstPageSeparator = false;
                }
            }
        }
        public SeparationSettings()
        {
            // Goes through the setter so that a SeparationTypeFixed strategy exists before any
            // save or load.
            SeparationType = SeparationTypes.Fixed;
        }
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(this.GetType().FullName);
            xnMain = base.SaveBaseToXml(xml, xnMain);

            var xnSeparationType = xml.CreateElement("SeparationType");
            // Enums are written as their integer values, so Media becomes "3", and booleans are
            // written as "True" or "False".
            xnSeparationType.InnerText = ((int)SeparationType).ToString();
            xnMain.AppendChild(xnSeparationType);

            var xnRemoveSeparator = xml.CreateElement("RemoveFirstPageSeparator");
            xnRemoveSeparator.InnerText = RemoveFirstPageSeparator.ToString();
            xnMain.AppendChild(xnRemoveSeparator);

            var xnSplitMediaOnly = xml.CreateElement("IsSplitMediaOnly");
            xnSplitMediaOnly.InnerText = IsSplitMediaOnly.ToString();
            xnMain.AppendChild(xnSplitMediaOnly);

            var xnEmptyMedia = xml.CreateElement("EmptyMediaHandling");
            xnEmptyMedia.InnerText = ((int)EmptyMediaHandling).ToString();
            xnMain.AppendChild(xnEmptyMedia);

            var xnSeparationPosition = xml.CreateElement("SeparationPosition");
            xnSeparationPosition.InnerText = ((int)SeparationPosition).ToString();
            xnMain.AppendChild(xnSeparationPosition);

            xnMain.AppendChild(SeparationTypeObject.SaveToXml(xml));

            return xnMain;
        }
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadBaseToXml(xnMain);

            // Loaded first because its setter creates a fresh strategy, which the child element is
            // then read into; setting it after that read would throw away the loaded strategy
            // settings.
            SeparationType = (SeparationTypes)SettingsLoader.LoadInteger(xnMain, "SeparationType", optional);
            // Read before SeparationPosition, whose setter clears this flag again when the loaded
            // position is not Before.
            RemoveFirstPageSeparator = SettingsLoader.LoadBoolean(xnMain, "RemoveFirstPageSeparator", optional);
            IsSplitMediaOnly = SettingsLoader.LoadBoolean(xnMain, "IsSplitMediaOnly", optional);
            EmptyMediaHandling = (EmptyMediaHandling)SettingsLoader.LoadInteger(xnMain, "EmptyMediaHandling", optional);
            SeparationPosition = (SeparationPositions)SettingsLoader.LoadInteger(xnMain, "SeparationPosition", optional);

            // If there is no ActivityProcessType child, the strategy keeps the defaults of the
            // instance created by the type setter.
            var xnSeparationTypeMain = xnMain.SelectSingleNode("ActivityProcessType");

            if (xnSeparationTypeMain != null)
                SeparationTypeObject.LoadFromXml(xnSeparationTypeMain, optional);
            return this;
        }
        public override List<ValidateResult> Validate()
        {
            var results = new List<ValidateResult>();
            results.AddRange(SeparationTypeObject.Validate());
            return results;
        }
        public override bool HasComponentId(Guid id)
        {
            return SeparationTypeObject.HasComponentId(id);
        }

        public override void ReplaceComponentId(Guid oldId, Guid newId)
        {
            SeparationTypeObject.ReplaceComponentId(oldId, newId);
        }

        public override void StoreItems()
        {
            SeparationTypeObject.StoreItems();
        }

        public override void UnStoreItems()
        {
            SeparationTypeObject.UnStoreItems();
        }

        public override void UpdateFromStored(RulePasteLogic logic)
        {
            SeparationTypeObject.UpdateFromStored(logic);
        }

        public override IEnumerable<IItemsCopyPaste> GetChildComponents()
        {
            // The base profile's components are yielded first, then the strategy's; because this
            // runs lazily, SeparationTypeObject is read only when enumeration reaches it.
            var baseSeparationComponents = base.GetChildComponents();
            foreach (var baseComponent in baseSeparationComponents) yield return baseComponent;

            var separationTypeComponents = SeparationTypeObject.GetChildComponents();
            foreach (var componentResult in separationTypeComponents) yield return componentResult;
        }

    }
    /// <summary>
    /// Saved to XML as these integers, so the numbers must not change.
    /// </summary>
    public enum EmptyMediaHandling
    {
        [System.ComponentModel.Description("Remove document")]
        RemoveDocument = 0,
        [System.ComponentModel.Description("Generate error")]
        ThrowError = 1
    }

    public enum SeparationPositions
    {
        [System.ComponentModel.Description("Separate before separator")]
        Before = 0,
        [System.ComponentModel.Description("Separate after separator")]
        After = 1,
        [System.ComponentModel.Description("Separate before and after separator")]
        Both = 2
    }
    /// <summary>
    /// Saved by declaration position, from Fixed 0 to Media 3, so reordering these members changes
    /// what stored settings load as.
    /// </summary>
    public enum SeparationTypes
    {
        Fixed,
        Locator,
        Complex,
        Media
    }
}
