/*
 * Holds one set of compression settings for color and grayscale images and one for monochrome
 * images, and maps compression names given as strings to the enum values of Aspose.Pdf,
 * ImageMagick and Aspose.Imaging. Saving writes a root element named after the runtime type, adds
 * the inherited profile content, then appends the color and mono child elements. Loading reads the
 * profile content and then lets each child read its own element from the same node.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Aspose.Imaging.FileFormats.Tiff.Enums;
using Aspose.Pdf.Devices;
using ImageMagick;
using Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;


namespace Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings
{
    /// <summary>
    /// XmlInclude tells XmlSerializer which derived types may appear where this class is the
    /// declared type, so these subclasses can be serialized through a base-typed member.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(TifCompressionSettings))]
    [XmlInclude(typeof(JpegCompressionSettings))]
    [XmlInclude(typeof(Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings.PdfExportSettings))]
    public class BaseCompressionSettings : SettingsProfile, IValidate
    {
        [ConfigurationHelp("Compression quality and encoding settings used for color and grayscale images.")]
        public CompressionSettingsColor CompressionSettingsColor
        {
            get;
            set;
        }

        [ConfigurationHelp("Compression quality and encoding settings used for monochrome images.")]
        public CompressionSettingsMono CompressionSettingsMono
        {
            get;
            set;
        }

        /// <summary>
        /// Both parts are created here so they are not null after construction. LoadFromXml calls
        /// methods on these existing instances and would fail without them.
        /// </summary>
        public BaseCompressionSettings()
        {
            CompressionSettingsColor = new CompressionSettingsColor();
            CompressionSettingsMono = new CompressionSettingsMono();
        }

        /// <summary>
        /// Returns the higher of the two qualities. For example, color 75 and mono 50 give 75.
        /// </summary>
        public int MaxQuality => Math.Max(CompressionSettingsColor.Quality, CompressionSettingsMono.Quality);

        /// <summary>
        /// String switches match exactly and are case-sensitive, so "lzw" or a null name falls to
        /// the default branch and throws. All three mapping methods accept the same five names.
        /// </summary>
        public CompressionType CompressionTypeAspose(string typeName)
        {
            switch (typeName)
            {
                case "CCITT3":
                    return CompressionType.CCITT3;
                case "CCITT4":
                    return CompressionType.CCITT4;
                case "LZW":
                    return CompressionType.LZW;
                case "RLE":
                    return CompressionType.RLE;
                case "NONE":
                    return CompressionType.None;
                default:
                    throw new Exception("Invalid CompressionTypeAspose");
            }
        }
        /// <summary>
        /// CCITT3 maps to Fax and CCITT4 maps to Group4, which are ImageMagick's names for the two
        /// CCITT fax encodings.
        /// </summary>
        public CompressionMethod CompressionTypeImageMagick(string typeName)
        {
            switch (typeName)
            {
                case "CCITT3":
                    return CompressionMethod.Fax;
                case "CCITT4":
                    return CompressionMethod.Group4;
                case "LZW":
                    return CompressionMethod.LZW;
                case "RLE":
                    return CompressionMethod.RLE;
                case "NONE":
                    return CompressionMethod.NoCompression;
                default:
                    throw new Exception("Invalid CompressionTypeImageMagick");
            }
        }
        /// <summary>
        /// Here RLE maps to CcittRle, the CCITT run-length variant.
        /// </summary>
        public TiffCompressions CompressionTypeAsposeImagingTiff(string typeName)
        {
            switch (typeName)
            {
                case "CCITT3":
                    return TiffCompressions.CcittFax3;
                case "CCITT4":
                    return TiffCompressions.CcittFax4;
                case "LZW":
                    return TiffCompressions.Lzw;
                case "RLE":
                    return TiffCompressions.CcittRle;
                case "NONE":
                    return TiffCompressions.None;
                default:
                    throw new Exception("Invalid CompressionTypeAsposeImagingTiff");
            }
        }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = xml.CreateElement(this.GetType().FullName);
            xnMain = this.SaveBaseToXml(xml, xnMain);
            xnMain.AppendChild(CompressionSettingsColor.SaveToXml(xml));
            xnMain.AppendChild(CompressionSettingsMono.SaveToXml(xml));
            return xnMain;
        }

        /// <summary>
        /// Each child's LoadFromXml receives this same node, not its own element. Each child looks
        /// up its fixed-name element beneath that node.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            CompressionSettingsColor = (CompressionSettingsColor)CompressionSettingsColor.LoadFromXml(xn, optional);
            CompressionSettingsMono = (CompressionSettingsMono)CompressionSettingsMono.LoadFromXml(xn, optional);
            return this;
        }
    }
}
