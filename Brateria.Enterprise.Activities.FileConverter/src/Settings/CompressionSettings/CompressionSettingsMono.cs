/*
 * Stores the compression for monochrome images as one integer code plus a quality number, and
 * turns that code into an ImageMagick compression method. The same stored integer is shown through
 * a PDF enum and an image enum with identical numbering, where code 3 means CCITT Group 4 fax
 * encoding. Saving and loading use an element with the fixed name CompressionSettingsMono, found
 * beneath the node that the caller passes in.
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
    public class CompressionSettingsMono : CompressionSettingsBase
    {
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum CompressionTypesMonoTarget
        {
            Tif = 0,
            Jpeg = 1,
            Pdf = 2,
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public enum CompressionTypesMonoPdf
        {
            None = 0,
            Zip = 1,
            Lzw = 2,
            Group4 = 3,
        }

        public enum CompressionTypesMonoImage
        {
            None = 0,
            Zip = 1,
            Lzw = 2,
            Group4 = 3,
        }

        /// <summary>
        /// This one code backs both enum views: 0 is None, 1 is Zip, 2 is Lzw and 3 is Group4. Any
        /// other integer is stored as is and makes the conversion getters throw.
        /// </summary>
        public int CompressionTypeInt { get; set; }
        /// <summary>
        /// Quality is not checked for range here, and Validate returns an empty list.
        /// </summary>
        public int Quality { get; set; }

        public CompressionTypesMonoPdf CompressionTypePdf
        {
            get
            {
                return (CompressionTypesMonoPdf)CompressionTypeInt;
            }
            set
            {
                CompressionTypeInt = (int)value;
            }
        }

        public CompressionTypesMonoImage CompressionTypeImage
        {
            get
            {
                return (CompressionTypesMonoImage)CompressionTypeInt;
            }
            set
            {
                CompressionTypeInt = (int)value;
            }
        }

        /// <summary>
        /// For example, code 3 reads as CompressionTypesMonoImage.Group4 and returns
        /// CompressionMethod.Group4, the same method that BaseCompressionSettings gives for the
        /// name "CCITT4".
        /// </summary>
        public CompressionMethod CompressionTypeImageMagick
        {
            get
            {
                switch (this.CompressionTypeImage)
                {
                    case CompressionTypesMonoImage.Zip: return CompressionMethod.Zip;
                    case CompressionTypesMonoImage.Lzw: return CompressionMethod.LZW;
                    case CompressionTypesMonoImage.Group4: return CompressionMethod.Group4;
                    case CompressionTypesMonoImage.None: return CompressionMethod.NoCompression;
                    default:
                        throw new Exception("Unknown ImageMagick compression type: " + this.CompressionTypeImage);
                }
            }
        }

        /// <summary>
        /// Because both enums share their numbering, this returns the same method as
        /// CompressionTypeImageMagick for codes 0 to 3.
        /// </summary>
        public CompressionMethod CompressionTypePdfMagick
        {
            get
            {

                switch (this.CompressionTypePdf)
                {
                    case CompressionTypesMonoPdf.Zip: return CompressionMethod.Zip;
                    case CompressionTypesMonoPdf.Lzw: return CompressionMethod.LZW;
                    case CompressionTypesMonoPdf.Group4: return CompressionMethod.Group4;
                    case CompressionTypesMonoPdf.None: return CompressionMethod.NoCompression;
                    default:
                        throw new Exception("Unknown ImageMagick compression type: " + this.CompressionTypeImage);
                }
            }

        }

        #region SaveLoadSettings

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // This name must match the lookup in LoadFromXml, or saved values would not be found
            // again.
            var xmlMain = xml.CreateElement("CompressionSettingsMono");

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
            // The argument is the parent node, so this selects the child element by name before
            // reading the two integers through SettingsLoader.
            var xn = xnMain.SelectSingleNode("CompressionSettingsMono");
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
