/*
 * Text annotation settings reuse the base XML save and load unchanged and add checks in Validate
 * for a non-default profile: the text must be set, a literal counter file path must exist, and an
 * extended counter needs an extraction field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Annotations.Settings;

[Serializable]
public class TextAnnotationSettings : BaseAnnotationSettings
{
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		return base.SaveToXml(xml);
	}

	public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
	{
		base.LoadFromXml(xn, optional);
		return this;
	}

	public override List<ValidateResult> Validate()
	{
		var validationResults = base.Validate();
		// Default profiles return only the base validation results.
		if (!IsDefault)
		{
			if (string.IsNullOrWhiteSpace(AnnotationText))
			{
				validationResults.Add(new("TextAnnotation: Annotation text not set"));
			}
			// A blank name skips every check here; a path containing "{ce" in any letter case
			// skips the File.Exists check.
			if (!string.IsNullOrWhiteSpace(CounterFileName) && !(CounterFileName.ToLower().Contains("{ce")) &&
				!(File.Exists(CounterFileName)))
			{
				validationResults.Add(new("TextAnnotation: Counter file name does not exist"));
			}
			if (CounterFileType == CounterFileTypes.Extended && string.IsNullOrWhiteSpace(CounterFileExtractionFieldName))
			{
				validationResults.Add(new("Extended counter file option has no document extractionfield set"));
			}
		}

		return validationResults;
	}
}
