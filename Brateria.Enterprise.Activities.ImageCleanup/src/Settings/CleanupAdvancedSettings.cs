/*
 * Holds the options of an advanced cleanup profile, including three nested option groups, and
 * reads and writes them as XML by hand. SaveToXml appends one element per property under an
 * element named after the type's full name. Booleans are written as "True"/"False", enums as
 * integers, and the nested groups write their own elements. LoadFromXml reads the same element
 * names through SettingsLoader and replaces each nested group with the object its own LoadFromXml
 * returns. RequiresImageModifications reports whether any selected option alters the image
 * content.
 */
using System;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using System.Xml;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    [Serializable]
    public class CleanupAdvancedSettings : SettingsProfile
    {

        /// <summary>
        /// Creates the nested groups so that SaveToXml, LoadFromXml and RequiresImageModifications
        /// can call into them without a null check.
        /// </summary>
        public CleanupAdvancedSettings()
        {
            this.NoiseRemoval = new NoiseRemoval();
            this.RemoveObjects = new RemoveObjects();
            this.ConvertToBw = new ConvertToBw();
        }



        [ConfigurationHelp("Detects and crops away unused outer image areas.")]
        public bool CropImage { get; set; }

        [ConfigurationHelp("Enhances local contrast to improve separation between foreground content and its background.")]
        public bool EnhanceLocalContrast { get; set; }

        [ConfigurationHelp("Automatically straightens a skewed image.")]
        public bool DeskewImage { get; set; }

        [ConfigurationHelp("Maximum size of small image points to remove. Use 0 for automatic detection and -1 to disable garbage removal.", Unit = "points")]
        public int RemoveGarbage { get; set; }

        [ConfigurationHelp("Target resolution of the resulting image. Use 0 for automatic detection and -1 to disable resolution correction.", Unit = "DPI")]
        public int CorrectResolution { get; set; }

        [ConfigurationHelp("Detects and separates two scanned pages contained in one image.")]
        public bool SplitDoublePageSpread { get; set; }

        [ConfigurationHelp("Detects and separates multiple business cards contained in one image.")]
        public bool SplitBusinessCards { get; set; }

        [ConfigurationHelp("Inverts the image colours.")]
        public bool InvertImage { get; set; }

        [ConfigurationHelp("Corrects perspective and other geometrical distortions, for example in camera-captured documents.")]
        public bool CorrectGeometricalDistortions { get; set; }

        [ConfigurationHelp("Reduces blur caused by camera or document motion.")]
        public bool RemoveMotionBlur { get; set; }

        [ConfigurationHelp("Smooths textured backgrounds while retaining document content.")]
        public bool SmoothTexture { get; set; }

        [ConfigurationHelp("Controls automatic or fixed page-orientation correction.")]
        public AdvancedCleanupOrientation CorrectOrientation { get; set; }

        [ConfigurationHelp("Controls brightness equalisation and optional white-background correction.")]
        public AdvancedCleanupBrightness EqualizeBrightness { get; set; }

        [ConfigurationHelp("Detailed settings for converting the cleaned image to black and white.")]
        public ConvertToBw ConvertToBw { get; set; }

        [ConfigurationHelp("Detailed settings for removing objects of selected colours from the image.")]
        public RemoveObjects RemoveObjects { get; set; }

        [ConfigurationHelp("Detailed settings for removing image noise.")]
        public NoiseRemoval NoiseRemoval { get; set; }



        public bool RequiresImageModifications {
            get
            {
                // RemoveGarbage counts when it is 0 (automatic) or above, but not at -1.
                // ConvertToBw counts only when dithering is also on. Deskew, local contrast,
                // resolution correction, splitting, inversion, geometry and orientation do not
                // count. With only DeskewImage on and RemoveGarbage -1, the result is false.
                // Changing RemoveGarbage to 0 makes it true.
                return CropImage || NoiseRemoval.IsEnabled || RemoveGarbage >= 0 || RemoveMotionBlur || RemoveObjects.IsEnabled || EqualizeBrightness != AdvancedCleanupBrightness.None || SmoothTexture || (ConvertToBw.IsEnabled && ConvertToBw.EnableDithering);
            }
        }



        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element is named with the full type name, for example
            // "Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings".
            // SaveBaseToXml returns the container that the following elements are appended to.
            var container = xml.CreateElement(this.GetType().FullName);
            container = base.SaveBaseToXml(xml, container);

            var element = xml.CreateElement("CropImage");
            element.InnerText = CropImage.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("EnhanceLocalContrast");
            element.InnerText = EnhanceLocalContrast.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("DeskewImage");
            element.InnerText = DeskewImage.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("RemoveGarbage");
            element.InnerText = RemoveGarbage.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("CorrectResolution");
            element.InnerText = CorrectResolution.ToString();
            container.AppendChild(element);
            
            // These elements are written in a different order from the one LoadFromXml reads them
            // in. Loading is by element name, so the order is harmless.
            element = xml.CreateElement("SplitBusinessCards");
            element.InnerText = SplitBusinessCards.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("SplitDoublePageSpread");
            element.InnerText = SplitDoublePageSpread.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("InvertImage");
            element.InnerText = InvertImage.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("CorrectGeometricalDistortions");
            element.InnerText = CorrectGeometricalDistortions.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("RemoveMotionBlur");
            element.InnerText = RemoveMotionBlur.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("SmoothTexture");
            element.InnerText = SmoothTexture.ToString();
            container.AppendChild(element);

            element = xml.CreateElement("CorrectOrientation");
            // Enums are stored as their integer values, to match the integer casts in LoadFromXml.
            // Renumbering AdvancedCleanupOrientation or AdvancedCleanupBrightness would change the
            // meaning of stored files.
            element.InnerText = ((int)CorrectOrientation).ToString();
            container.AppendChild(element);

            element = xml.CreateElement("EqualizeBrightness");
            element.InnerText = ((int)EqualizeBrightness).ToString();
            container.AppendChild(element);

            // LoadFromXml finds these elements as child nodes named "ConvertToBw", "RemoveObjects"
            // and "NoiseRemoval". Each group's SaveToXml must therefore produce its element under
            // that name.
            container.AppendChild(this.ConvertToBw.SaveToXml(xml));
            container.AppendChild(this.RemoveObjects.SaveToXml(xml));
            container.AppendChild(this.NoiseRemoval.SaveToXml(xml));

            return container;
        }

        /// <summary>
        /// Loads the base fields first and then every field of this class. The optional flag is
        /// passed to each SettingsLoader call unchanged. Returns this same instance after changing
        /// it.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            base.LoadBaseToXml(xn);

            this.CropImage = SettingsLoader.LoadBoolean(xn, "CropImage", optional);
            this.EnhanceLocalContrast = SettingsLoader.LoadBoolean(xn, "EnhanceLocalContrast", optional);
            this.DeskewImage = SettingsLoader.LoadBoolean(xn, "DeskewImage", optional);
            this.RemoveGarbage = SettingsLoader.LoadInteger(xn, "RemoveGarbage", optional);
            this.CorrectResolution = SettingsLoader.LoadInteger(xn, "CorrectResolution", optional);
            this.SplitDoublePageSpread = SettingsLoader.LoadBoolean(xn, "SplitDoublePageSpread", optional);
            this.SplitBusinessCards = SettingsLoader.LoadBoolean(xn, "SplitBusinessCards", optional);
            this.InvertImage = SettingsLoader.LoadBoolean(xn, "InvertImage", optional);
            this.CorrectGeometricalDistortions = SettingsLoader.LoadBoolean(xn, "CorrectGeometricalDistortions", optional);
            this.RemoveMotionBlur = SettingsLoader.LoadBoolean(xn, "RemoveMotionBlur", optional);
            this.SmoothTexture = SettingsLoader.LoadBoolean(xn, "SmoothTexture", optional);
            this.CorrectOrientation = (AdvancedCleanupOrientation)SettingsLoader.LoadInteger(xn, "CorrectOrientation", optional);
            this.EqualizeBrightness = (AdvancedCleanupBrightness)SettingsLoader.LoadInteger(xn, "EqualizeBrightness", optional);

            // SelectSingleNode returns null when the child node is missing. The nested LoadFromXml
            // receives that null, and if it returns an object of another type, the as cast stores
            // null in the property.
            this.ConvertToBw = this.ConvertToBw.LoadFromXml(xn.SelectSingleNode("ConvertToBw"), optional) as ConvertToBw;
            this.RemoveObjects = this.RemoveObjects.LoadFromXml(xn.SelectSingleNode("RemoveObjects"), optional) as RemoveObjects;
            this.NoiseRemoval = this.NoiseRemoval.LoadFromXml(xn.SelectSingleNode("NoiseRemoval"), optional) as NoiseRemoval;

            return this;
        }
    }

}
