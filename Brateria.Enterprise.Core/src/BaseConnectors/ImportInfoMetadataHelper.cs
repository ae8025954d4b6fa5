/*
 * Fills missing metadata on a WorkflowDocument by opening its stored file with the Aspose library
 * that matches its extension, or by reading an image's date taken. File parsing runs only when
 * PropDateCreated is still null and a path is known. Each property read has its own try block, so
 * one failing field leaves the rest to be filled. Existing non-blank values are never replaced,
 * and text values have line endings turned into spaces. Dates equal to DateTime.MinValue are
 * cleared to null at the end, but an exception that escapes the extension switch returns before
 * that cleanup.
 */
using Aspose.Words;
using Aspose.Cells;
using Aspose.Slides;
using Aspose.Pdf.Facades;

using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System.Reflection;

namespace Brateria.Enterprise.Core.BaseConnectors;

internal static class ImportInfoMetadataHelper
{
	/// <summary>
	/// Used by Normalize so that multi-line values become one line: an author value with a line
	/// break between two words becomes those two words joined by a single space.
	/// </summary>
	private const string LineEndingReplacement = " ";

	/// <summary>
	/// Inputs that are not a WorkflowDocument are left untouched.
	/// </summary>
	public static void EnrichImportInfo(IImportInfo iinfo)
	{
		if (iinfo is not WorkflowDocument info)
		{
			return;
		}

		// Prefers the original stored file name and falls back to the stored full name.
		string filePath = info.OriginalStoredFileName ?? info.StoredFullName;
		// The whole file read depends on the created date being missing; if it is already set, no
		// other field is read from the file either.
		if (info.PropDateCreated == null && filePath != null)
		{
			try
			{
				// Lowercased so that upper-case extensions match the cases below; any other
				// extension changes nothing.
				var ext = Path.GetExtension(filePath).ToLowerInvariant();
				switch (ext)
				{
					case ".doc":
					case ".docx":
						{
							// A load failure here goes to the outer catch, which returns without
							// changing the document.
							var doc = new Document(filePath);
							try
							{
								if (info.PropDateCreated == null)
								{
									info.PropDateCreated = doc.BuiltInDocumentProperties.CreatedTime;
								}
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropLastSavedBy, doc.BuiltInDocumentProperties.LastSavedBy, v => info.PropLastSavedBy = v);
							}
							catch
							{
							}
							try
							{
								if (info.PropDateLastSaved == null)
								{
									info.PropDateLastSaved = doc.BuiltInDocumentProperties.LastSavedTime;
								}
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropAuthor, doc.BuiltInDocumentProperties.Author, v => info.PropAuthor = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropTitle, doc.BuiltInDocumentProperties.Title, v => info.PropTitle = v);
							}
							catch
							{
							}
							// Language and tags are looked up by property name through reflection,
							// and neither call has its own try block, so an exception from either
							// reaches the outer catch.
							TrySetLanguage(info, doc.BuiltInDocumentProperties);
							TrySetTags(info, doc.BuiltInDocumentProperties);
							break;
						}
					case ".xls":
					case ".xlsx":
						{
							// The using declaration disposes the workbook when this case block
							// ends.
							using var excel = new Workbook(filePath);
							try
							{
								if (info.PropDateCreated == null)
								{
									info.PropDateCreated = excel.BuiltInDocumentProperties.CreatedTime;
								}
							}
							catch
							{
							}
							try
							{
								if (info.PropDateLastSaved == null)
								{
									info.PropDateLastSaved = excel.BuiltInDocumentProperties.LastSavedTime;
								}
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropAuthor, excel.BuiltInDocumentProperties.Author, v => info.PropAuthor = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropTitle, excel.BuiltInDocumentProperties.Title, v => info.PropTitle = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropLastSavedBy, excel.BuiltInDocumentProperties.LastSavedBy, v => info.PropLastSavedBy = v);
							}
							catch
							{
							}
							TrySetLanguage(info, excel.BuiltInDocumentProperties);
							TrySetTags(info, excel.BuiltInDocumentProperties);
							break;
						}
					case ".ppt":
					case ".pptx":
						{
							using var ppt = new Presentation(filePath);
							try
							{
								if (info.PropDateCreated == null)
								{
									info.PropDateCreated = ppt.DocumentProperties.CreatedTime;
								}
							}
							catch
							{
							}
							try
							{
								if (info.PropDateLastSaved == null)
								{
									info.PropDateLastSaved = ppt.DocumentProperties.LastSavedTime;
								}
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropAuthor, ppt.DocumentProperties.Author, v => info.PropAuthor = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropTitle, ppt.DocumentProperties.Title, v => info.PropTitle = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropLastSavedBy, ppt.DocumentProperties.LastSavedBy, v => info.PropLastSavedBy = v);
							}
							catch
							{
							}
							TrySetLanguage(info, ppt.DocumentProperties);
							TrySetTags(info, ppt.DocumentProperties);
							break;
						}
					case ".pdf":
						{
							using var pdf = new Aspose.Pdf.Document(filePath);
							try
							{
								if (info.PropDateCreated == null)
								{
									info.PropDateCreated = pdf.Info.CreationDate;
								}
							}
							catch
							{
							}
							try
							{
								if (info.PropDateLastSaved == null)
								{
									info.PropDateLastSaved = pdf.Info.ModDate;
								}
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropAuthor, pdf.Info.Author, v => info.PropAuthor = v);
							}
							catch
							{
							}
							try
							{
								SetIfMissing(info.PropTitle, pdf.Info.Title, v => info.PropTitle = v);
							}
							catch
							{
							}

							// Tag sources are tried in order, and the first non-blank one wins
							// because TrySetTags returns early once PropTags is set; a null
							// Metadata gives null, which TrySetTags ignores.
							TrySetTags(info, pdf.Info);
							TrySetTags(info, pdf.Metadata?["dc:Keywords"]);
							TrySetTags(info, pdf.Metadata?["pdf:Keywords"]);
							TrySetTags(info, pdf.Metadata?["Keywords"]);

							// Language uses the same first-non-blank-wins order: the Info object
							// first, then the two metadata keys.
							TrySetLanguage(info, pdf.Info);
							TrySetLanguage(info, pdf.Metadata?["dc:language"]);
							TrySetLanguage(info, pdf.Metadata?["language"]);
							break;
						}
					case ".jpg":
					case ".tif":
					case ".png":
					case ".jpeg":
					case ".tiff":
						{
							try
							{
								if (info.PropDateCreated == null)
								{
									// For images only the creation date is filled, from the date
									// taken.
									info.PropDateCreated = BaseConnector.GetDateTakenFromImage(filePath);
								}
							}
							catch
							{
								// ignore exception if date taken is not available
							}
							break;
						}
				}
			}
			catch
			{
				// don't throw importing exceptions (out of memory, corrupt files, etc...)
				return;
			}
		}

		// MinValue is treated as no date, so downstream code sees null instead of the default
		// DateTime.
		if (info.PropDateCreated == DateTime.MinValue)
		{
			info.PropDateCreated = null;
		}

		if (info.PropDateLastSaved == DateTime.MinValue)
		{
			info.PropDateLastSaved = null;
		}
	}

	/// <summary>
	/// Does nothing when a language is already set or the source is null. A string source is used
	/// directly; otherwise the first non-blank value among the public instance properties Language,
	/// LanguageCode and ContentLanguage is taken.
	/// </summary>
	private static void TrySetLanguage(WorkflowDocument info, object metadataObject)
	{
		if (!string.IsNullOrWhiteSpace(info.PropLanguage) || metadataObject == null)
		{
			return;
		}

		if (metadataObject is string languageCode)
		{
			info.PropLanguage = Normalize(languageCode);
			return;
		}

		var languageValue = TryGetStringProperty(metadataObject, "Language", "LanguageCode", "ContentLanguage");
		if (!string.IsNullOrWhiteSpace(languageValue))
		{
			info.PropLanguage = Normalize(languageValue);
		}
	}

	/// <summary>
	/// Does nothing when tags are already set or the source is null. A string source is used
	/// directly; otherwise the first non-blank value among the properties Keywords and Tags is
	/// taken.
	/// </summary>
	private static void TrySetTags(WorkflowDocument info, object metadataObject)
	{
		if (!string.IsNullOrWhiteSpace(info.PropTags) || metadataObject == null)
		{
			return;
		}

		if (metadataObject is string tagsValue)
		{
			info.PropTags = Normalize(tagsValue);
			return;
		}

		var tags = TryGetStringProperty(metadataObject, "Keywords", "Tags");
		if (!string.IsNullOrWhiteSpace(tags))
		{
			info.PropTags = Normalize(tags);
		}
	}

	/// <summary>
	/// Receives the current value plus a setter lambda because a property cannot be passed by
	/// reference. It writes only when the current value is blank and the new value is not.
	/// </summary>
	private static void SetIfMissing(string currentValue, string newValue, Action<string> setter)
	{
		if (string.IsNullOrWhiteSpace(currentValue) && !string.IsNullOrWhiteSpace(newValue))
		{
			setter(Normalize(newValue));
		}
	}

	/// <summary>
	/// Reflects on the runtime type and tries the names in order, skipping absent properties. It
	/// returns the ToString text of the first non-blank value, or null. An exception thrown by a
	/// getter propagates to the caller.
	/// </summary>
	private static string TryGetStringProperty(object source, params string[] propertyNames)
	{
		var type = source.GetType();
		foreach (var propertyName in propertyNames)
		{
			var property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
			if (property == null)
			{
				continue;
			}

			var value = property.GetValue(source);
			if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
			{
				return value.ToString();
			}
		}

		return null;
	}

	/// <summary>
	/// Null stays null; each line-ending form becomes one space.
	/// </summary>
	private static string Normalize(string value)
	{
		return value?.ReplaceLineEndings(LineEndingReplacement);
	}
}
