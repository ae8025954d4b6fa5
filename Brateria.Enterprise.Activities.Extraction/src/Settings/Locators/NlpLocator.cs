/*
 * Finds named entities in the OCR text of documents with an Azure AI text analytics client and
 * maps each match back onto words on the page. Execute gets OCR results for each matching document
 * and joins each page's words with single spaces before sending the text. For every enabled field
 * it keeps the entities whose category equals the field name and whose confidence clears the
 * field's threshold. AddAlternativesFromResult turns each entity's offsets back into words and
 * appends alternatives to that field's Results, so matches collect in Fields rather than being
 * returned. Settings, including the field list, round-trip through SaveToXml and LoadFromXml.
 */
#region SettingsLoader

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading;
using System.Text.RegularExpressions;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;

using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Spacy;
using Brateria.Enterprise.Activities.Extraction.Settings.TextAnalysis;

#endregion

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	[Serializable]
	public class NlpLocator : FormatLocator, INlpLocator
	{
		public override LocatorTypes LocatorType
		{
			get { return LocatorTypes.Nlp; }
		}
		/// <summary>
		/// Seeds the default entity categories, and only PERSON starts enabled. MinConfidence is
		/// left at 0, so an enabled field accepts any confidence. Each Name must equal an entity
		/// category, ignoring case, to collect matches.
		/// </summary>
		public NlpLocator():base()
		{
			Fields = new List<INlpLocatorField>()
			{
				new NlpLocatorField()
				{
					Id = new Guid("A4DC23EB-F8FA-4960-9F25-EDECFB384CF5"),
					Name = "PERSON",
					IsEnabled = true,
				},
				new NlpLocatorField()
				{
					Id = new Guid("2193030B-B896-497A-B216-6F34F6EC340A"),
					Name = "PERSONTYPE",
				},
				new NlpLocatorField()
				{
					Id = new Guid("C785EC10-4BD6-48BE-8C95-3B91F8F37394"),
					Name = "LOCATION",
				},
				new NlpLocatorField()
				{
					Id = new Guid("87A0173F-BCAF-439D-8D89-B0C6FF7C0B44"),
					Name = "ORGANIZATION",
				},
				new NlpLocatorField()
				{
					Id = new Guid("FA77C5C7-8DFE-4FC6-809A-0D75D3CEEC3F"),
					Name = "EVENT",
				},
				new NlpLocatorField()
				{
					Id = new Guid("189AFC32-258D-42A8-9003-18E038F5E6C8"),
					Name = "PRODUCT",
				},
				new NlpLocatorField()
				{
					Id = new Guid("A9DD71A8-A9E4-4333-A04B-E34C4C190CC6"),
					Name = "SKILL",
				},
				new NlpLocatorField()
				{
					Id = new Guid("2FE31AC8-9C68-49AD-BA90-D3E08E02A1AA"),
					Name = "ADDRESS",
				},
				new NlpLocatorField()
				{
					Id = new Guid("A91856C9-BF34-4870-8663-131B01A84352"),
					Name = "PHONENUMBER",
				},
				new NlpLocatorField()
				{
					Id = new Guid("B67E7AAB-04D8-401A-8DDC-A5E17CBC833C"),
					Name = "EMAIL",
				},
				new NlpLocatorField()
				{
					Id = new Guid("B4A81C53-E5B2-47A3-A525-04823B95A82A"),
					Name = "URL",
				},
				new NlpLocatorField()
				{
					Id = new Guid("67CEEC88-1B16-490F-9E95-1D5FA6E41C46"),
					Name = "IP",
				},
				new NlpLocatorField()
				{
					Id = new Guid("F88081CE-6C3F-470E-9C49-C0B59199E629"),
					Name = "DATETIME",
				},
				new NlpLocatorField()
				{
					Id = new Guid("FB8744A3-7B09-416E-BAB2-C1729BEF2637"),
					Name = "QUANTITY",
				},
				new NlpLocatorField()
				{
					Id = new Guid("12D74019-B741-4D19-A49A-A2BB7CC07620"),
					Name = "IP",
				}
			};
		}

		/// <summary>
		/// Each field's Results list is where Execute leaves its matches, and LoadFromXml replaces
		/// this whole list.
		/// </summary>
		public List<INlpLocatorField> Fields { get; set; }


		public string ApiKey { get; set; }
		public string EndPoint { get; set; }

		public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> docs, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
		{
			progress.Report(new ProgressMessage($"Executing Nlp locator: {Name}", processId, ProgressTypes.Normal));

			// This writes to the locator's own settings and the OCR settings; both are put back
			// when the call ends.
			var searchablePages = Region.SearchablePages;
			// The null-conditional chain yields null here when there is no OCR region, and the
			// finally block restores the value only when a region exists.
			var ocrSearchablePages = (OcrSettings as BaseRecognitionSettings)?.Region?.SearchablePages;
			try
			{
			if (ignorePageRestrictions)
			{
				// 1-N opens every page to both the locator region and the OCR region for the
				// length of this call.
				Region.SearchablePages = "1-N";
				(OcrSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
			}

			if (docs != null)
			{
				// fileCriteria defaults to .*, which matches every name, and matching ignores
				// case.
				var fileMatcher = new Regex(fileCriteria, RegexOptions.IgnoreCase);

				OcrResultProvider provider = new(processId, progress, ct);

				foreach (var definedField in Fields)
				{
					// Results are cleared once per call, so after the loop they hold the matches
					// of every document.
					definedField.Results.Clear();
				}

				foreach (WorkflowDocument doc in docs)
				{
					// A document is processed when its original file name is blank or matches
					// fileCriteria; only a non-blank name that fails to match skips it.
					if (!(!string.IsNullOrWhiteSpace(doc.OriginalFileName) && !fileMatcher.IsMatch(doc.OriginalFileName)))
					{
						ct.ThrowIfCancellationRequested();
						// Documents whose stored file has the .none extension are skipped, and
						// this extension comparison is case-sensitive.
						if (doc != null && !Path.GetExtension(doc.StoredFullName).Equals(".none"))
						{
							var ocrResults = provider.GetOrGenerateOcrResults(doc, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess, true);
							if (ocrResults.Any())
							{
								// A fresh client is built and initialised with EndPoint and ApiKey
								// for each document that has OCR results.
								var client = new AzureAiTextAnalyticsClient();
								client.Initialize(EndPoint, ApiKey);
								foreach (var ocrResult in ocrResults)
								{
									foreach (var page in ocrResult.OcrResult.Pages)
									{
										// Words are joined with one space, so a word's character
										// offset is the sum of the earlier word lengths plus one
										// per earlier word; AddAlternativesFromResult relies on
										// this layout.
										var fullText = string.Join(" ", page.Words.Select(p => p.Text));

										if (!string.IsNullOrWhiteSpace(fullText))
										{
											List<Entity> entities = null;

											try
											{
												entities = client.ProcessText(fullText);
												foreach (var field in Fields.Where(p => p.IsEnabled))
												{
													// Confidence is scaled by 100 to compare with
													// MinConfidence, so 0.85 becomes 85, which passes a
													// threshold of 80 but not 90.
													foreach (var entity in entities.Where(p => p.Category.Equals(field.Name, StringComparison.OrdinalIgnoreCase) && ((p.Confidence * 100) >= field.MinConfidence)))
													{
														// Offset 0 because these entities came from the text
														// of the whole page.
														AddAlternativesFromResult(entity, page, field.Results, 0);
													}

												}
											}
											catch (Exception ex)
											{
												// Only an exception whose message contains 5120
												// triggers the chunked retry of this page; any other
												// error is rethrown and ends the call.
												if (ex.Message.Contains("5120"))
												{
													int wordStartIndex = 0;
													// The loop ends when SplitTextIntoChunks returns
													// blank text, which happens once wordStartIndex has
													// passed the last word.
													while (!string.IsNullOrWhiteSpace(fullText))
													{
														var chunkResult = SplitTextIntoChunks(page.Words, wordStartIndex);
														fullText = chunkResult.Item1;

														if (!string.IsNullOrWhiteSpace(fullText))
														{
															entities = client.ProcessText(chunkResult.Item1);
															foreach (var field in Fields.Where(p => p.IsEnabled))
															{
																foreach (var entity in entities.Where(p => p.Category.Equals(field.Name, StringComparison.OrdinalIgnoreCase) && ((p.Confidence * 100) >= field.MinConfidence)))
																{
																	// wordStartIndex tells AddAlternativesFromResult
																	// where this chunk's text begins, so entity offsets
																	// counted from the start of the chunk line up with
																	// the page words.
																	AddAlternativesFromResult(entity, page, field.Results, wordStartIndex);
																}
															}
														}
														// Example: a page of 1200 words gives chunks
														// starting at 0, 500 and 1000; the next start, 1500,
														// yields empty text and stops the loop.
														wordStartIndex = chunkResult.Item2;
													}
												}
												else
												{
													throw;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			}
			finally
			{
				Region.SearchablePages = searchablePages;
				if ((OcrSettings as BaseRecognitionSettings)?.Region != null)
					(OcrSettings as BaseRecognitionSettings).Region.SearchablePages = ocrSearchablePages;
			}
			return null;
		}

		/// <summary>
		/// Returns up to maxChunkSize words from wordStartIndex, each followed by a space, plus the
		/// index where the next chunk starts. That index is always wordStartIndex + maxChunkSize,
		/// even past the end of the list, and once no words remain the text is empty.
		/// </summary>
		private (string, int) SplitTextIntoChunks(List<OcrWord> words, int wordStartIndex, int maxChunkSize = 500)
		{
			var subText = "";
			for (int i = wordStartIndex; i < words.Count && i < wordStartIndex + maxChunkSize; i++)
			{
				subText += words[i].Text + " ";
			}
			return (subText, wordStartIndex + maxChunkSize);
		}

		/// <summary>
		/// Maps an entity back to page words by recomputing each word's character offset, counted
		/// from 0 at wordStartIndex, and keeping words whose span falls between Start-1 and End+1.
		/// Kept words form one OcrLine per alternative. The last line is always added, even when no
		/// word fell inside the span.
		/// </summary>
		private void AddAlternativesFromResult(Entity entity, OcrPage page, List<IAlternative> alternatives, int wordStartIndex)
		{
			var newAlternative = new Common.Structures.Alternative
			{
				PageIndex = page.PageIndex
			};

			var newLine = new OcrLine
			{
				PageIndex = page.PageIndex
			};

			int indexCalc = 0;
			double lastRight = 0;
			for (int i = wordStartIndex; i < page.Words.Count; i++)
			{
				var word = page.Words[i];
				// Example: for words John, Smith, lives with Start 0 and End 10, John spans 0 to 4
				// and Smith 5 to 10, so both are kept; lives runs from 11 to 16, past 11, so it is
				// left out.
				if (indexCalc >= entity.Start - 1 && (indexCalc + word.Text.Length) <= entity.End + 1)
				{                    
					// A word that starts left of the previous kept word's right edge is treated as
					// a wrap onto another line. The current line is closed as its own alternative
					// and a new one starts with this word, so one entity can yield several
					// alternatives.
					if (word.Left >= lastRight)
					{
						newLine.Words.Add(word);
						lastRight = word.Right;
					}
					else
					{
						newAlternative.line = newLine;
						newAlternative.Value = newLine.Text;
						alternatives.Add(newAlternative);
						newAlternative = new Common.Structures.Alternative
						{
							PageIndex = page.PageIndex
						};
						newLine = new OcrLine
						{
							PageIndex = page.PageIndex
						};
						newLine.Words.Add(word);
						lastRight = word.Right;
					}
				}
				// The extra one accounts for the joining space after each word.
				indexCalc += word.Text.Length + 1;
				// Scanning stops 20 characters past the entity's end instead of walking the rest
				// of the page.
				if (indexCalc >= entity.End + 20)
				{
					break;
				}
			}
			newAlternative.line = newLine;
			newAlternative.Value = newLine.Text;
			alternatives.Add(newAlternative);
		}

		/// <summary>
		/// Adds ApiKey, EndPoint and one Field child per entry to the base element; the Results
		/// lists are not written.
		/// </summary>
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			var ret = base.SaveToXml(xml);
			var xeNode = xml.CreateElement("ApiKey");
			xeNode.InnerText = ApiKey;
			ret.AppendChild(xeNode);
			xeNode = xml.CreateElement("EndPoint");
			xeNode.InnerText = EndPoint;
			ret.AppendChild(xeNode);
			XmlNode xeFields = xml.CreateElement("Fields");
			ret.AppendChild(xeFields);
			foreach (var field in Fields)
			{
				xeFields.AppendChild(field.SaveToXml(xml));
			}
			return ret;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);

			ApiKey = SettingsLoader.LoadString(xnMain, "ApiKey", optional);
			EndPoint = SettingsLoader.LoadString(xnMain, "EndPoint", optional);

			var fieldNodes = xnMain.SelectNodes("Fields/Field");
			// The constructor's defaults are dropped, so the loaded list is exactly the saved
			// Field nodes, and it is empty when there are none.
			Fields.Clear();
			foreach (XmlNode m in fieldNodes)
			{
				var field = new NlpLocatorField();
				Fields.Add(field.LoadFromXml(m, optional));
			}

			return this;
		}
	}

	/// <summary>
	/// One entity category: Name selects entities, IsEnabled and MinConfidence filter them, and
	/// Results collects matches during Execute. Only Id, Name, IsEnabled and MinConfidence are
	/// persisted, and the validation and copy-paste members do nothing.
	/// </summary>
	[Serializable]
	public class NlpLocatorField : INlpLocatorField
	{
		public NlpLocatorField() : base()
		{
			Results = new List<IAlternative>();
		}

		public Guid Id { get; set; }
		public string Name { get; set; }

		public bool IsEnabled { get; set; }
		public int MinConfidence { get; set; }
		public List<IAlternative> Results { get; set; }

		public virtual XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement ret = xml.CreateElement("Field");
			XmlElement xeNode = xml.CreateElement("Id");
			xeNode.InnerText = Id.ToString();
			ret.AppendChild(xeNode);
			xeNode = xml.CreateElement("Name");
			xeNode.InnerText = Name;
			ret.AppendChild(xeNode);
			xeNode = xml.CreateElement("IsEnabled");
			xeNode.InnerText = IsEnabled.ToString();
			ret.AppendChild(xeNode);
			xeNode = xml.CreateElement("MinConfidence");
			xeNode.InnerText = MinConfidence.ToString();
			ret.AppendChild(xeNode);
			return ret;
		}

		/// <summary>
		/// Reads the same four child elements that SaveToXml writes and returns this instance, so
		/// the caller can add it to Fields directly.
		/// </summary>
		public virtual INlpLocatorField LoadFromXml(XmlNode xnMain, bool optional)
		{
			Id = SettingsLoader.LoadGuid(xnMain, "Id", optional);
			Name = SettingsLoader.LoadString(xnMain, "Name", optional);
			IsEnabled = SettingsLoader.LoadBoolean(xnMain, "IsEnabled", optional);
			MinConfidence = SettingsLoader.LoadInteger(xnMain, "MinConfidence", optional);
			return this;
		}
		
		public List<ValidateResult> Validate(List<Guid> ParentIds)
		{
			return new List<ValidateResult>();
		}

		internal BaseLocator StoredLocator { get; set; }

		public void StoreItems() { }
		public void UnStoreItems() { }
		public void UpdateFromStored(RulePasteLogic logic) { }
		public IEnumerable<IItemsCopyPaste> GetChildComponents() => Array.Empty<IItemsCopyPaste>();
		public bool HasComponentId(Guid id) => false;
		public void ReplaceComponentId(Guid oldId, Guid newId) { }
	}
}
