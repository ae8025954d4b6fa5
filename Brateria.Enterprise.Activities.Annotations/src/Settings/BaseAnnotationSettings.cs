/*
 * Holds the stored settings for a document annotation: which pages it goes on, whether a page is
 * inserted, its position, size, margins, rotation, extra page border, and an optional counter file
 * whose value can feed the text. SaveToXml writes each property as a child element under one
 * element named after the runtime type. LoadFromXml reads the same element names back, so the
 * names in the two methods must stay in step. Enum properties are stored as their integer values,
 * and Migrate rewrites only the counter file path.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.Annotations.Settings;

public enum AnnotationBarcodeTypes
{
	Codabar,
	Code128,
	Code39Extended,
	Code39Standard,
	DataMatrix,
	Ean13,
	Ean14,
	Ean8,
	Qr,
	Pdf417
}

/// <summary>
/// Saved as an integer (Simple=0, Extended=1); TextAnnotationSettings.Validate requires
/// CounterFileExtractionFieldName when this is Extended.
/// </summary>
public enum CounterFileTypes
{
	[Description("Simple")]
	Simple,

	[Description("Extended")]
	Extended,
}

/// <summary>
/// Saved by integer value (None=0, IncrementBefore=1, IncrementAfter=2), so inserting or reordering
/// members changes the meaning of settings already saved.
/// </summary>
public enum AnnotationCounterOptions
{ 
	[Description("None")]
	None,

	[Description("Increment before adding")]
	IncrementBefore,

	[Description("Increment after adding")]
	IncrementAfter
}

/// <summary>
/// From Page2 on, the integer value equals the page number: FirstPage=0, EveryPage=1, Page2=2, up
/// to Page10=10, and that integer is what SaveToXml writes.
/// </summary>
public enum DocumentLocations
{
	[Description("First page")]
	FirstPage,

	[Description("Every page")]
	EveryPage,

	[Description("2")]
	Page2,

	[Description("3")]
	Page3,

	[Description("4")]
	Page4,

	[Description("5")]
	Page5,

	[Description("6")]
	Page6, 

	[Description("7")]
	Page7,

	[Description("8")]
	Page8,
	
	[Description("9")]
	Page9,
	
	[Description("10")]
	Page10
}

/// <summary>
/// Shifted by one against DocumentLocations: None=0, BeforeEveryPage=1, Page1=2, so PageN has value
/// N+1 (Page10=11) and PageLast=12; these integers are what get saved.
/// </summary>
public enum PageLocations
{
	[Description("None")]
	None,

	[Description("Before every page")]
	BeforeEveryPage,

	[Description("1")]
	Page1,

	[Description("2")]
	Page2,

	[Description("3")]
	Page3,

	[Description("4")]
	Page4,

	[Description("5")]
	Page5,

	[Description("6")]
	Page6,

	[Description("7")]
	Page7,

	[Description("8")]
	Page8,

	[Description("9")]
	Page9,

	[Description("10")]
	Page10,

	[Description("Last Page")]
    PageLast
}

/// <summary>
/// A subclass can call base.SaveToXml and base.LoadFromXml to get all of these elements without
/// repeating them.
/// </summary>
[Serializable]
public class BaseAnnotationSettings : SettingsProfile
{
	[ConfigurationHelp("Clockwise rotation of the annotation, in degrees.", Unit = "degrees", Example = "90")]
	public int Rotation { get; set; }

	[ConfigurationHelp("Selects the document page or pages on which the annotation is placed.")]
	public DocumentLocations DocumentLocation { get; set; }

	[ConfigurationHelp("Optionally inserts a new page at the selected position before placing the annotation.")]
	public PageLocations PageLocation { get; set; }

	/// <summary>
	/// The null! initializer only quiets nullability warnings; the property holds null until it is
	/// set or loaded.
	/// </summary>
	[ConfigurationHelp("Text or value rendered by the annotation. Counter placeholders may be used when a counter file is configured.")]
	public string AnnotationText { get; set; } = null!;

	[ConfigurationHelp("Annotation height. Its interpretation depends on the annotation type: text uses a font size and barcodes use millimetres.")]
	public float Height { get; set; }

	[ConfigurationHelp("Barcode annotation width, in millimetres.", Unit = "mm")]
	public float Width { get; set; }

	[ConfigurationHelp("Horizontal position measured from the left edge of the page, in millimetres.", Unit = "mm")]
	public int LocX { get; set; }

	[ConfigurationHelp("Vertical position measured from the top edge of the page, in millimetres.", Unit = "mm")]
	public int LocY { get; set; }

	[ConfigurationHelp("Top padding around a barcode annotation, in millimetres.", Unit = "mm")]
	public int MarginTop { get; set; }

	[ConfigurationHelp("Left padding around a barcode annotation, in millimetres.", Unit = "mm")]
	public int MarginLeft { get; set; }

	[ConfigurationHelp("Bottom padding around a barcode annotation, in millimetres.", Unit = "mm")]
	public int MarginBottom { get; set; }

	[ConfigurationHelp("Right padding around a barcode annotation, in millimetres.", Unit = "mm")]
	public int MarginRight { get; set; }

	[ConfigurationHelp("Path of the counter file used to read and update annotation counter values.")]
	public string CounterFileName { get; set; } = null!;

	[ConfigurationHelp("Extraction-field name used as the key for an extended counter file.", RequiredWhen = "CounterFileType is Extended")]
	public string CounterFileExtractionFieldName { get; set; } = null!;

	[ConfigurationHelp("Adds an extraction-field key to an extended counter file when it does not exist.", DependsOn = "CounterFileExtractionFieldName")]
	public bool CounterFileAddMissingKey { get; set; }

	[ConfigurationHelp("Minimum counter length; shorter values are padded with leading zeroes.")]
	public int CounterFileMinValueLength { get; set; }

	[ConfigurationHelp("Selects a single-value counter file or an extended counter file keyed by an extraction field.")]
	public CounterFileTypes CounterFileType { get; set; }

	[ConfigurationHelp("Controls whether the counter is incremented before or after the annotation value is rendered.")]
	public AnnotationCounterOptions CounterOption { get; set; }

	[ConfigurationHelp("Percentage of additional page space added at the top for the annotation.", Unit = "%")]
	public int BorderTop { get; set; }

	[ConfigurationHelp("Percentage of additional page space added at the left for the annotation.", Unit = "%")]
	public int BorderLeft { get; set; }

	[ConfigurationHelp("Percentage of additional page space added at the right for the annotation.", Unit = "%")]
	public int BorderRight { get; set; }

	[ConfigurationHelp("Percentage of additional page space added at the bottom for the annotation.", Unit = "%")]
	public int BorderBottom { get; set; }

	public override XmlElement SaveToXml(XmlDocument xml)
	{
		// The element name is the runtime type's full name, so a subclass instance writes its own
		// type name rather than BaseAnnotationSettings; a null FullName throws instead of
		// producing an unnamed element.
		var ownerDocument = xml.CreateElement(GetType().FullName ?? throw new InvalidOperationException());
		// The element returned by SaveBaseToXml replaces the local before any child elements are
		// added, so children go under whatever that call hands back.
		ownerDocument = SaveBaseToXml(xml, ownerDocument);

		var element = xml.CreateElement("AnnotationText");
		element.InnerText = AnnotationText;
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("MarginTop");
		element.InnerText = MarginTop.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("MarginLeft");
		element.InnerText = MarginLeft.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("MarginBottom");
		element.InnerText = MarginBottom.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("MarginRight");
		element.InnerText = MarginRight.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("Height");
		// Invariant culture fixes the decimal point, so 12.5 is written as "12.5" whatever the
		// machine's culture.
		element.InnerText = Height.ToString(CultureInfo.InvariantCulture);
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("Width");
		element.InnerText = Width.ToString(CultureInfo.InvariantCulture);
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("LocX");
		element.InnerText = LocX.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("LocY");
		element.InnerText = LocY.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("CounterFileName");
		element.InnerText = CounterFileName;
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("CounterFileAddMissingKey");
		// bool.ToString writes "True" or "False".
		element.InnerText = CounterFileAddMissingKey.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("CounterFileMinValueLength");
		element.InnerText = CounterFileMinValueLength.ToString();
		ownerDocument.AppendChild(element);
		
		ownerDocument.AppendChild(element);
		
		element = xml.CreateElement("CounterOption");
		// Enums are written as their integer value, for example IncrementAfter becomes "2".
		element.InnerText = ((int)CounterOption).ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("CounterFileExtractionFieldName");
		element.InnerText = CounterFileExtractionFieldName;
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("CounterFileType");
		element.InnerText = ((int)CounterFileType).ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("DocumentLocation");
		// For example, Page5 is written as "5" and EveryPage as "1".
		element.InnerText = ((int)DocumentLocation).ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("PageLocation");
		// For example, PageLast is written as "12" and Page1 as "2".
		element.InnerText = ((int)PageLocation).ToString();
		ownerDocument.AppendChild(element);
			
		element = xml.CreateElement("Rotation");
		element.InnerText = Rotation.ToString();
		ownerDocument.AppendChild(element);

		element = xml.CreateElement("BorderTop");
		element.InnerText = BorderTop.ToString();
		ownerDocument.AppendChild(element);
		
		element = xml.CreateElement("BorderLeft");
		element.InnerText = BorderLeft.ToString();
		ownerDocument.AppendChild(element);
		
		element = xml.CreateElement("BorderBottom");
		element.InnerText = BorderBottom.ToString();
		ownerDocument.AppendChild(element);
		
		element = xml.CreateElement("BorderRight");
		element.InnerText = BorderRight.ToString();
		ownerDocument.AppendChild(element);

		return ownerDocument;
	}

	public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
	{
		// Base fields load first, then each property by the element name SaveToXml uses; the same
		// optional flag goes to every loader call.
		LoadBaseToXml(xn);
		AnnotationText = SettingsLoader.LoadString(xn, "AnnotationText", optional);
		MarginTop = SettingsLoader.LoadInteger(xn, "MarginTop", optional);
		MarginLeft = SettingsLoader.LoadInteger(xn, "MarginLeft", optional);
		MarginBottom = SettingsLoader.LoadInteger(xn, "MarginBottom", optional);
		MarginRight = SettingsLoader.LoadInteger(xn, "MarginRight", optional);
		Height = SettingsLoader.LoadFloat(xn, "Height", optional);
		Width = SettingsLoader.LoadFloat(xn, "Width", optional);
		LocX = SettingsLoader.LoadInteger(xn, "LocX", optional);
		LocY = SettingsLoader.LoadInteger(xn, "LocY", optional);
		CounterFileName = SettingsLoader.LoadString(xn, "CounterFileName", optional);
		CounterFileAddMissingKey = SettingsLoader.LoadBoolean(xn, "CounterFileAddMissingKey", optional);
		CounterFileMinValueLength = SettingsLoader.LoadInteger(xn, "CounterFileMinValueLength", optional);
		CounterFileExtractionFieldName = SettingsLoader.LoadString(xn, "CounterFileExtractionFieldName", optional);
		// The loaded integer is cast straight to the enum, so it is read against the current
		// member order; a saved 2 becomes IncrementAfter.
		CounterOption = (AnnotationCounterOptions)SettingsLoader.LoadInteger(xn, "CounterOption", optional);
		CounterFileType = (CounterFileTypes)SettingsLoader.LoadInteger(xn, "CounterFileType", optional);
		DocumentLocation = (DocumentLocations)SettingsLoader.LoadInteger(xn, "DocumentLocation", optional);
		PageLocation = (PageLocations)SettingsLoader.LoadInteger(xn, "PageLocation", optional);
		Rotation = SettingsLoader.LoadInteger(xn, "Rotation", optional);
		BorderTop = SettingsLoader.LoadInteger(xn, "BorderTop", optional);
		BorderLeft = SettingsLoader.LoadInteger(xn, "BorderLeft", optional);
		BorderBottom = SettingsLoader.LoadInteger(xn, "BorderBottom", optional);
		BorderRight = SettingsLoader.LoadInteger(xn, "BorderRight", optional);

		// Returns this same instance rather than a new object.
		return this;
	}

	public override void Migrate(ConfigMigration migration)
	{
		// A null or empty path is left as is; only CounterFileName goes through migration, with
		// default migration properties and false as the third argument.
		if (!string.IsNullOrEmpty(CounterFileName))
		{
			CounterFileName = migration.Migrate(CounterFileName, MigrationProperties.Default, false);
		}
	}
	
	/// <summary>
	/// Values 0 to 3 each stand for a quarter turn; the Rotation property itself is a plain int in
	/// degrees, not this enum.
	/// </summary>
	public enum Rotations
	{
		[Description("0")]
		Rotate0,

		[Description("90")]
		Rotate90,

		[Description("180")]
		Rotate180,

		[Description("270")]
		Rotate270
	}
}
