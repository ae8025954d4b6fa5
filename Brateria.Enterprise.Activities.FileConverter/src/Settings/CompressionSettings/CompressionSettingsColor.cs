/*
 * Stores the compression for color and grayscale images as one integer code plus a quality number,
 * and turns that code into an ImageMagick compression method. The code can be read through a
 * PDF-oriented enum or an image-oriented enum. Both enums use the same numbers, so changing views
 * never changes the stored value. Both values are written to and read from an element with the
 * fixed name CompressionSettingsColor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using ImageMagick;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.FileConverter.Settings.CompressionSettings
{
    [Serializable]
    public class CompressionSettingsColor : CompressionSettingsBase
    {
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum CompressionTypesColorTarget
        {
            Tif = 0,
            Jpeg = 1,
            Pdf = 2,
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum CompressionTypesColorPdf
        {
            None = 0,
            Zip = 1,
            Lzw = 2,
            Jpeg = 3,
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum CompressionTypesColorImage
        {
            None = 0,
            Zip = 1,
            Lzw = 2,
            Jpeg = 3,
        }

        /// <summary>
        /// This single stored code backs both enum views: 0 is None, 1 is Zip, 2 is Lzw and 3 is
        /// Jpeg. Values outside 0 to 3 are kept unchanged, and the conversion getters below then
        /// throw.
        /// </summary>
        public int CompressionTypeInt { get; set; }
        /// <summary>
        /// Quality is not range-checked here, and Validate adds no results for it.
        /// </summary>
        public int Quality { get; set; }

        public CompressionTypesColorPdf CompressionTypePdf
        {
            get
            {
                return (CompressionTypesColorPdf)CompressionTypeInt;
            }
            set
            {
                CompressionTypeInt = (int)value;
            }
        }

        public CompressionTypesColorImage CompressionTypeImage
        {
            get
            {
                return (CompressionTypesColorImage)CompressionTypeInt;
            }
            set
            {
                CompressionTypeInt = (int)value;
            }
        }

        /// <summary>
        /// For example, CompressionTypeInt 3 reads as CompressionTypesColorImage.Jpeg and returns
        /// CompressionMethod.JPEG. A code such as 7 reaches the default branch and throws.
        /// </summary>
        public CompressionMethod CompressionTypeImageMagick
        {
            get
            {
                switch (this.CompressionTypeImage)
                {
                    case CompressionTypesColorImage.Zip: return CompressionMethod.Zip;
                    case CompressionTypesColorImage.Lzw: return CompressionMethod.LZW;
                    case CompressionTypesColorImage.Jpeg: return CompressionMethod.JPEG;
                    case CompressionTypesColorImage.None: return CompressionMethod.NoCompression;
                    default:
                        throw new Exception("Unknown ImageMagick compression type: " + this.CompressionTypeImage);
                }
            }
        }

        /// <summary>
        /// For codes 0 to 3 this returns the same method as CompressionTypeImageMagick, because
        /// both enums share their numbering.
        /// </summary>
        public CompressionMethod CompressionTypePdfMagick
        {
            get
            {
                switch (this.CompressionTypePdf)
                {
                    case CompressionTypesColorPdf.Zip: return CompressionMethod.Zip;
                    case CompressionTypesColorPdf.Lzw: return CompressionMethod.LZW;
                    case CompressionTypesColorPdf.Jpeg: return CompressionMethod.JPEG;
                    case CompressionTypesColorPdf.None: return CompressionMethod.NoCompression;
                    default:
                        throw new Exception("Unknown ImageMagick compression type: " + this.CompressionTypeImage);

                }
            }

        }

        #region SaveLoadSettings

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // The element uses a fixed name instead of the type name because LoadFromXml searches
            // for exactly this name.
            var xmlMain = xml.CreateElement("CompressionSettingsColor");

            var xn = xml.CreateElement("CompressionTypeInt");
            xn.InnerText = this.CompressionTypeInt.ToString();
            xmlMain.AppendChild(xn);

            xn = xml.CreateElement("Quality");
            xn.InnerText = this.Quality.ToString();
            xmlMain.AppendChild(xn);

            return xmlMain;
        }

        public override CompressionSettingsBase LoadFromXml(XmlNode xnMain, bool optional)
        {
            // xnMain is the parent that contains this element, not the element itself. Both values
            // are read through SettingsLoader, and the optional flag is passed through unchanged.
            var xn = xnMain.SelectSingleNode("CompressionSettingsColor");
            this.CompressionTypeInt = SettingsLoader.LoadInteger(xn, "CompressionTypeInt", optional);
            this.Quality = SettingsLoader.LoadInteger(xn, "Quality", optional);

            return this;
        }

        #endregion

        public override List<ValidateResult> Validate(List<Guid> parentIds)
        {
            var output = new List<ValidateResult>();

            return output;
        }
    }

}
