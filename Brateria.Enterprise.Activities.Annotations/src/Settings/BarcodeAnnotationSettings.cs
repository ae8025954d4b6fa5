/*
 * Holds the barcode-specific annotation settings on top of the base annotation settings. It adds a
 * symbology choice mapped to Aspose encode types, the code text location and alignment, and the
 * render resolution. SaveToXml and LoadFromXml extend the base XML node with one child element per
 * property, written and read under the same names. Validate adds barcode checks to the base
 * results only when the profile is not the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aspose.BarCode.Generation;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Annotations.Settings
{
	[Serializable]
	public class BarcodeAnnotationSettings : BaseAnnotationSettings
	{
		[ConfigurationHelp("Barcode symbology used to encode AnnotationText.")]
		public AnnotationBarcodeTypes BarcodeType { get; set; }

		[ConfigurationHelp("Position of the human-readable code text relative to the generated barcode.")]
		public CodeLocation CodeLocation { get; set; }

		[ConfigurationHelp("Resolution used when rendering the barcode image.", Unit = "DPI")]
		public int Resolution { get; set; }

		[ConfigurationHelp("Horizontal alignment of the human-readable text printed with the barcode.")]
		public TextAlignment CodeTextAlignment { get; set; }

		/// <summary>
		/// This repeats the mapping used by SeparatorSheetGenerator, so a new
		/// AnnotationBarcodeTypes member must be added to both mappings or it throws here.
		/// </summary>
		public SymbologyEncodeType BarcodeTypeConversionAspose
		{
			get
			{
				switch (this.BarcodeType)
				{
					case AnnotationBarcodeTypes.Codabar:
						return EncodeTypes.Codabar;
					case AnnotationBarcodeTypes.Code128:
						return EncodeTypes.Code128;
					case AnnotationBarcodeTypes.Code39Extended:
						return EncodeTypes.Code39FullASCII;
					case AnnotationBarcodeTypes.Code39Standard:
						return EncodeTypes.Code39;
					case AnnotationBarcodeTypes.DataMatrix:
						return EncodeTypes.DataMatrix;
					case AnnotationBarcodeTypes.Qr:
						return EncodeTypes.QR;
					case AnnotationBarcodeTypes.Pdf417:
						return EncodeTypes.Pdf417;
					case AnnotationBarcodeTypes.Ean13:
						return EncodeTypes.EAN13;
					case AnnotationBarcodeTypes.Ean14:
						return EncodeTypes.EAN14;
					case AnnotationBarcodeTypes.Ean8:
						return EncodeTypes.EAN8;
					default:
						throw new Exception("Invalid AnnotationBarcodeType");
				}
			}
		}

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var node = base.SaveToXml(xml);
			var e = xml.CreateElement("BarcodeType");
			// Enums are stored as their integer values, so reordering or renumbering enum members
			// changes how existing saved settings load.
			e.InnerText = ((int)BarcodeType).ToString();
			node.AppendChild(e);
			e = xml.CreateElement("CodeLocation");
			e.InnerText = ((int)CodeLocation).ToString();
			node.AppendChild(e);
			e = xml.CreateElement("Resolution");
			e.InnerText = Resolution.ToString();
			node.AppendChild(e);
			e = xml.CreateElement("CodeTextAlignment");
			e.InnerText = ((int)CodeTextAlignment).ToString();
			node.AppendChild(e);
			return node;
		}

		/// <summary>
		/// This reads the same element names that SaveToXml writes, after letting the base class
		/// load its own fields. It returns this so calls can be chained.
		/// </summary>
		public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
		{
			base.LoadFromXml(xn, optional);
			BarcodeType = (AnnotationBarcodeTypes)SettingsLoader.LoadInteger(xn, "BarcodeType", optional);
			CodeLocation = (CodeLocation)SettingsLoader.LoadInteger(xn, "CodeLocation", optional);
			Resolution = SettingsLoader.LoadInteger(xn, "Resolution", optional);
			CodeTextAlignment = (TextAlignment)SettingsLoader.LoadInteger(xn, "CodeTextAlignment", optional);
			return this;
		}

		public override List<ValidateResult> Validate()
		{
			var e = base.Validate();
			if (!IsDefault)
			{
				if (string.IsNullOrWhiteSpace(this.AnnotationText))
				{
					e.Add(new Common.Interfaces.ValidateResult("BarcodeAnnotation: Annotation text not set"));
				}

				// Counter names containing a "{ce" placeholder skip the existence check. Only a
				// plain path must point to an existing file.
				if (!string.IsNullOrWhiteSpace(this.CounterFileName) && !this.CounterFileName.ToLower().Contains("{ce") && !File.Exists(this.CounterFileName))
				{
					e.Add(new Common.Interfaces.ValidateResult("BarcodeAnnotation: Counter file name does not exist"));
				}

				// The Extended counter type requires an extraction field name, which is checked
				// regardless of whether a counter file is set.
				if (this.CounterFileType == CounterFileTypes.Extended && string.IsNullOrWhiteSpace(this.CounterFileExtractionFieldName))
				{
					e.Add(new Common.Interfaces.ValidateResult("Extended counter file option has no document extractionfield set"));
				}
			}

			return e;
		}
	}
}
