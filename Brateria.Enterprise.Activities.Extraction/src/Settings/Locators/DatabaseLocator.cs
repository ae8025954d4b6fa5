/*
 * Matches rows of a local database against document text or plain text, scores each matched record
 * and keeps those whose confidence reaches MinConfidence. Execute picks the database for each
 * document, either the fixed one from DatabaseId or one named by an extraction field, and lets
 * OcrReader searches work on this locator. It then clamps, filters and group-checks the records in
 * Results, re-locates each found value with a fixed-text FormatLocator, and finally sorts and
 * trims the records. Database lookups use the static events when a handler is attached and
 * DatabasesCollection otherwise. Settings round-trip through SaveToXml and LoadFromXml, and
 * Validate realigns Fields with the database's selected columns.
 */
using Brateria.Enterprise.Activities.Extraction.Helpers;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators
{
	[Serializable]
	public class DatabaseLocator : FormatLocator, IDatabaseLocator
	{
		public override LocatorTypes LocatorType
		{
			get
			{
				return LocatorTypes.DatabaseLocator;
			}
		}

		/// <summary>
		/// Guid.Empty means no database is set, and the Database getter then returns null.
		/// </summary>
		private Guid _databaseId;

		/// <summary>
		/// When a handler is attached it replaces the DatabasesCollection lookup; if several
		/// handlers are attached, a C# delegate invocation returns the last handler's result.
		/// </summary>
		public static event Func<Guid, BaseDataset> GetDatabaseSettings;
		/// <summary>
		/// Used only in Execute to resolve a database by the name read from the dynamic field.
		/// </summary>
		public static event Func<string, BaseDataset> GetDatabaseSettingsByName;

		/// <summary>
		/// Defaults are MaxResults 100 and five groups with indexes 1 to 5, named Group1 to Group5;
		/// LoadFromXml replaces these groups only when the XML contains groups.
		/// </summary>
		public DatabaseLocator()
		{
			Fields = new List<IDatabaseLocatorField>();

			MaxResults = 100;

			Groups = new List<IDatabaseLocatorGroup>();
			for (var i = 1; i <= 5; i++)
			{
				Groups.Add(new DatabaseLocatorGroup() { Index = i, Name = "Group" + i });
			}
		}

		/// <summary>
		/// When set, and not running in the Designer, Execute reads the database name from the
		/// extraction result with this field name, looking in the document first and then in
		/// docProcess.
		/// </summary>
		public string DynamicDatabaseFieldName { get; set; }

		/// <summary>
		/// A value of 0 or less turns off trimming in SortAndLimitResults.
		/// </summary>
		public int MaxResults { get; set; }

		public Guid DatabaseId
		{
			get
			{
				return _databaseId;
			}
			// Guid.Empty is ignored here, so clearing the database has to go through Database =
			// null.
			set
			{
				if (!value.Equals(Guid.Empty))
				{
					_databaseId = value;
				}
			}
		}

		/// <summary>
		/// Set for each document in Execute and reset to null after the document post-processing;
		/// the per-field search settings are read from it, not from Database.
		/// </summary>
		public LocalDatabase DatabaseActive { get; set; }

		/// <summary>
		/// Each read performs a fresh lookup by _databaseId, so repeated reads within a method
		/// repeat the lookup.
		/// </summary>
		public LocalDatabase Database
		{
			get
			{
				if (_databaseId.Equals(Guid.Empty))
				{
					return null;
				}
				else
				{
					if (GetDatabaseSettings != null)
					{
						return GetDatabaseSettings(_databaseId) as LocalDatabase;
					}
					else
					{
						return DatabasesCollection.GetItem(_databaseId) as LocalDatabase;
					}
				}
			}
			set
			{
				if (value == null)
				{
					_databaseId = Guid.Empty;
				}
				else
				{
					_databaseId = value.Id;
				}
			}
		}

		/// <summary>
		/// Rebuilds Fields in the order of Database.SelectedColumns. An existing field is reused
		/// when its name, with double quotes removed and case ignored, equals a column; other
		/// columns get a new field weighted 100 / column count, so 4 columns give 25 each. Fields
		/// without a matching column are dropped, and with no database Fields is emptied.
		/// </summary>
		public void GenerateFields()
		{
			if (Database != null)
			{
				var newFields = new List<IDatabaseLocatorField>();
				foreach (var column in Database.SelectedColumns)
				{
					//check if field not already defined
					var field = Fields.FirstOrDefault(p => p.Name.Replace("\"", "").Equals(column, StringComparison.InvariantCultureIgnoreCase));
					if (field != null)
					{
						newFields.Add(field);
					}
					else
					{
						newFields.Add(new DatabaseLocatorField(true)
						{
							Weight = 100f / Database.SelectedColumns.Count,
							Name = column
						});
					}
				}
				Fields = newFields;
			}
			else
			{
				Fields.Clear();
			}
		}

		public List<IDatabaseLocatorField> Fields { get; set; }

		public List<IDatabaseLocatorGroup> Groups { get; set; }

		/// <summary>
		/// Reset at the start of Execute and filled by the reader searches, which receive this
		/// locator; all later steps of Execute filter and rewrite this list.
		/// </summary>
		public List<LocalDbData> Results { get; set; }

		/// <summary>
		/// Runs a regex search over the file with this locator's Patterns, Region and
		/// IgnoreEmptyAlternatives, and returns only the first item of the tuple.
		/// </summary>
		private List<IAlternative> PerformSearch(BaseTextReader reader, string sFileName, int alreadyFound)
		{
			return reader.SearchRegex(sFileName, Patterns, Region, IgnoreEmptyAlternatives, false).Item1;
		}

		/// <summary>
		/// Documents take precedence over targetText, and targetText is used only when documents is
		/// null. The matched records are left in Results, and the method itself returns null.
		/// </summary>
		public override List<IAlternative> Execute(List<string> targetText, List<WorkflowDocument> documents, int processId, IProgress<ProgressMessage> progress, System.Threading.CancellationToken ct, bool ignorePageRestrictions = false, string fileCriteria = ".*", IDocumentProcess docProcess = null, bool stopOnFirst = false)
		{
			progress.Report(new ProgressMessage(
				"Executing database locator: " + Name, processId, ProgressTypes.Normal));

			Results = new List<LocalDbData>();

			// Dynamic database selection still needs a fixed database set here, because this check
			// comes before any per-document resolution.
			if (Database == null)
			{
				throw new Exception("Database not set");
			}

			List<IAlternative> results = new List<IAlternative>();

			//overriding of zones and pages
			var bck_page = Region.SearchablePages;
			// Both page settings are saved here and restored in the finally block, so the "1-N"
			// override also ends on an exception or a cancellation.
			var bck_zone = (OcrSettings as BaseRecognitionSettings).Region.SearchablePages;
			try
			{
			if (ignorePageRestrictions)
			{
				// "1-N" makes every page searchable for this run only.
				Region.SearchablePages = "1-N";
				(OcrSettings as BaseRecognitionSettings).Region.SearchablePages = "1-N";
			}

			if (documents != null)
			{
				// The match ignores case, and the default ".*" accepts every file name; a document
				// with a blank OriginalFileName is always processed.
				var _fileCriteria = new System.Text.RegularExpressions.Regex(fileCriteria, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

				// One provider serves all documents, and each document's OCR sets come from
				// GetOrGenerateOcrResults.
				var ocrResults = new OcrResultProvider(processId, progress, ct);
				foreach (var document in documents)
				{
					// The check runs before each document, so stopOnFirst never interrupts a
					// document that has already started.
					if (stopOnFirst && Results.Any()) break;
					if (string.IsNullOrWhiteSpace(document.OriginalFileName) || _fileCriteria.IsMatch(document.OriginalFileName))
					{
						ct.ThrowIfCancellationRequested();

						// Documents whose stored file has the extension ".none" are skipped.
						if (document != null && !Path.GetExtension(document.StoredFullName).Equals(".none"))
						{
							//set database usage
							DatabaseActive = this.Database;

							if (!string.IsNullOrWhiteSpace(DynamicDatabaseFieldName) && Global.ExecutingAssembly != ExecutingAssembly.Designer)
							{
								// The document's own results are searched first; docProcess is
								// only consulted when that gives nothing, and if neither has the
								// field an exception is thrown.
								var dynamicDbField = document.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
								if (dynamicDbField == null)
								{
									dynamicDbField = (docProcess.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase))) ?? throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database locator '{Name}' does not exist as a document or batch field");
								}

								//get database
								LocalDatabase? db = null;
								// An attached handler takes precedence over the name search in
								// DatabasesCollection.LocalDatabases.
								if (GetDatabaseSettingsByName != null)
								{
									db = GetDatabaseSettingsByName(dynamicDbField.Value) as LocalDatabase;
								}
								else
								{
									db = DatabasesCollection.LocalDatabases.FirstOrDefault(p => p.Name.Equals(dynamicDbField.Value, StringComparison.InvariantCultureIgnoreCase)) as LocalDatabase;
								}

								DatabaseActive = db ?? throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database locator '{Name}' value '{dynamicDbField.Value}' is not a valid local database");

								//check if valid fieldmapping
								var valid = false;
								// The dynamic database's selected columns must equal Fields in
								// count, in order and in name (case ignored). For example, columns
								// [Id, Name] against fields [Name, Id] throw below.
								if (DatabaseActive.SelectedColumns.Count == Fields.Count)
								{
									valid = true;
									for (int i = 0; i < Fields.Count; i++)
									{
										if (!Fields[i].Name.Equals(DatabaseActive.SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase))
										{
											valid = false;
											break;
										}
									}
								}
								if (!valid)
								{
									throw new Exception($"Invalid fieldmapping between database locator '{Name}' and its dynamically defined database '{DatabaseActive.Name}'. Fieldmappings must match in order, amount and fieldnames ");
								}
							}

							//refresh database connection
							DatabaseActive.LoadDataListLocator();

							var dbOcrSet = ocrResults.GetOrGenerateOcrResults(document, OcrSettingsId, OcrSettings, LocatorOcrType, UseFirstAvailableOcrResult, docProcess, true);
							// Each OCR set of the document is searched with a new OcrReader, using
							// this locator and its Region.
							foreach (var documentOcrSet in dbOcrSet)
							{
								OcrReader textReader = new OcrReader();
								textReader.SearchRecordsOcrResult(documentOcrSet.OcrResult, this, Region);
							}
						}
					}
				}
			}
			else if (targetText != null)
			{
				// Text mode; the group checks and the re-location steps below run only when
				// documents are given.
				OcrReader textReader = new OcrReader();
				textReader.SearchRecordsText(targetText, this);
			}


			//results postprocessing
			foreach (var record in Results)
			{
				// Confidence is clamped to 0..100 before any threshold or group logic runs.
				if (record.Confidence < 0) record.Confidence = 0;
				if (record.Confidence > 100) record.Confidence = 100;
			}

			//experimental groups
			var groups = Fields.Select(p => p.GroupIndex).Distinct();
			if (documents != null)
			{
				// This first pass handles only groups that need more than one found field. If a
				// record has fewer found fields in the group, all of them are cleared and the
				// weights of the found ones are subtracted. For example, with a minimum of 2 and
				// only a field of weight 30 found, confidence drops by 30.
				foreach (var gr in Groups.Where(p => groups.Contains(p.Index) && p.MinFieldsFound > 1))
				{
					var groupFields = Fields.Where(p => p.GroupIndex == gr.Index);
					// Positions in Fields are used as indexes into record.Fields, so both lists
					// are expected to share the same order.
					var grFieldIndices = groupFields.Select(x => Fields.IndexOf(x)).ToArray();
					foreach (var re in Results)
					{
						var cnt = 0;
						for (int i = 0; i < grFieldIndices.Length; i++)
						{
							cnt += re.Fields[grFieldIndices[i]].IsFound ? 1 : 0;
						}
						if (cnt < gr.MinFieldsFound)
						{
							for (int i = 0; i < grFieldIndices.Length; i++)
							{
								if (re.Fields[grFieldIndices[i]].IsFound)
								{
									re.Confidence -= Fields[grFieldIndices[i]].Weight;
								}
								re.Fields[grFieldIndices[i]].IsFound = false;
							}
						}
					}
				}
			}
			// The first threshold pass, so that later and costlier steps only handle records that
			// can still qualify.
			Results = Results.Where(p => p.Confidence >= MinConfidence).ToList();

			if (documents != null)
			{
				// Early trimming runs only when RequiresAllResults is false. When it is true,
				// later steps can still lower confidences, so trimming is left to the final
				// SortAndLimitResults over the full set.
				if (MaxResults > 0 && Results.Count > MaxResults && !RequiresAllResults())
				{
					SortAndLimitResults();
				}

				//single_line dropping issue
				FormatLocator locator = new FormatLocator()
				{
					LocatorOcrType = LocatorOcrType,
					OcrSettingsId = OcrSettingsId,
					Region = Region
				};

				// Caches located alternatives under keys of the form field index, underscore,
				// search value, for example "2_ACME". Records sharing a value then reuse one
				// search, and a cache hit is passed through ObjectCopier.Clone before its values
				// are overwritten.
				Dictionary<string, List<IAlternative>> _allFieldAlternatives = new Dictionary<string, List<IAlternative>>();

				foreach (var record in Results)
				{
					for (int i = 0; i < record.Fields.Count; i++)
					{
						List<IAlternative> _alternatives;

						if (record.Fields[i].IsFound)
						{
							// Only found fields are re-located; unfound fields keep whatever
							// Alternatives they already had.
							if (_allFieldAlternatives.TryGetValue(i + "_" + record.Fields[i].SearchValue, out _alternatives))
							{
								record.Fields[i].Alternatives = ObjectCopier.Clone(_alternatives);
								record.Fields[i].Alternatives.ForEach(p => p.Value = record.Fields[i].Key);
							}
							else
							{
								// The helper's first pattern is rewritten for every lookup.
								// DatabaseActive.FieldSettings is indexed by field position, so it
								// needs at least as many entries as record.Fields.
								locator.Patterns[0].SearchPattern = record.Fields[i].SearchValue;
								locator.Patterns[0].IsFixedText = true;
								//use settings of database
								locator.Patterns[0].IgnoreCase = DatabaseActive.FieldSettings[i].IsIgnoreCase;
								locator.Patterns[0].IgnoreChars = DatabaseActive.FieldSettings[i].IgnoreChars;
								locator.Patterns[0].IgnoreSpaces = DatabaseActive.FieldSettings[i].IsIgnoreSpaces;
								//filter substitutions
								locator.Patterns[0].Substitutions = DatabaseActive.FieldSettings[i].Substitutions;
								//wholeword
								locator.Patterns[0].WholeWord = Fields[i].IsWholeWord;
								//fuzzy search
								locator.Patterns[0].IsFuzzySearch = DatabaseActive.FieldSettings[i].IsFuzzySearch;

								//custom swap version run locator to db-value   
								record.Fields[i].Alternatives = locator.Execute(targetText, documents, processId, new Progress<ProgressMessage>(), ct, ignorePageRestrictions, fileCriteria, docProcess, stopOnFirst);

								// Each alternative's Value is replaced by the field's Key, so
								// callers see the record's value at the located position.
								record.Fields[i].Alternatives.ForEach(p => p.Value = record.Fields[i].Key);

								_allFieldAlternatives.Add(i + "_" + record.Fields[i].SearchValue, record.Fields[i].Alternatives);
							}

							// For whole-word or single-line fields a value that cannot be located
							// again counts as not found, and its weight is taken off the record's
							// confidence.
							if (Fields[i].IsWholeWord || Fields[i].IsSingleLine)
							{
								if (!record.Fields[i].Alternatives.Any())
								{
									//if no result found then uncheck
									record.Fields[i].IsFound = false;
									//subtract confidence
									record.Confidence -= Fields[i].Weight;
								}
							}
						}
					}
				}

				//reset database after use
				DatabaseActive = null;

				Results = Results.Where(p => p.Confidence >= MinConfidence).ToList();

				//generate all alternatives per line per group
				foreach (var gr in Groups.Where(p => groups.Contains(p.Index)))
				{
					var groupFields = Fields.Where(p => p.GroupIndex == gr.Index);
					var grFieldIndices = groupFields.Select(x => Fields.IndexOf(x)).ToArray();
					foreach (var re in Results)
					{
						var cnt = 0;
						for (int i = 0; i < grFieldIndices.Length; i++)
						{
							cnt += re.Fields[grFieldIndices[i]].IsFound ? 1 : 0;
						}
						if (cnt < gr.MinFieldsFound)
						{
							for (int i = 0; i < grFieldIndices.Length; i++)
							{
								if (re.Fields[grFieldIndices[i]].IsFound)
								{
									re.Confidence -= Fields[grFieldIndices[i]].Weight;
								}
								re.Fields[grFieldIndices[i]].IsFound = false;
							}
						}
						else
						{
							var ocrLinesCombos = new List<List<IAlternative>>();

							for (int i = 0; i < grFieldIndices.Length; i++)
							{
								if (re.Fields[grFieldIndices[i]].IsFound)
								{
									ocrLinesCombos.Add(re.Fields[grFieldIndices[i]].Alternatives);
								}
							}

							if (ocrLinesCombos.Any())
							{
								// The number of combinations is the product of the list sizes, so
								// lists of 3 and 2 alternatives give 6 combinations.
								var combos = GetCombos(ocrLinesCombos, 0);
								bool oneline = false;

								foreach (var value in combos)
								{
									// Left and top start at 100 and right and bottom at 0, so the
									// first line always sets all four bounds.
									double left = 100;
									double top = 100;
									double right = 0;
									double bottom = 0;

									foreach (var al in value)
									{
										left = Math.Min(al.Line.Left, left);
										top = Math.Min(al.Line.Top, top);
										right = Math.Max(al.Line.Right, right);
										bottom = Math.Max(al.Line.Bottom, bottom);
									}

									// With DistanceX 10, for example, the combined line span may
									// be at most 0.1 wide.
									if (right - left <= gr.DistanceX / 100f && bottom - top <= gr.DistanceY / 100f)
									{
										oneline = true;
										break;
									}
								}
								// When no combination fits and MinFieldsFound is 1, the
								// highest-weighted found field is kept, with ties going to the
								// first one, and the other found fields are dropped. For weights
								// 40 and 25, the 25 field is dropped and 25 is subtracted. For any
								// other minimum, maxIndex stays -1 and every found field of the
								// group is dropped.
								if (!oneline)
								{
									//drop all its values
									//fallback to drop the lower weighted search value and re validate
									var maxIndex = -1;
									if (gr.MinFieldsFound == 1)
									{
										for (int i = 0; i < grFieldIndices.Length; i++)
										{
											if (re.Fields[grFieldIndices[i]].IsFound)
											{
												if (maxIndex == -1 || Fields[grFieldIndices[i]].Weight > Fields[grFieldIndices[maxIndex]].Weight)
												{
													maxIndex = i;
												}
											}
										}
									}

									for (int i = 0; i < grFieldIndices.Length; i++)
									{
										if (re.Fields[grFieldIndices[i]].IsFound && i != maxIndex)
										{
											re.Fields[grFieldIndices[i]].Alternatives.Clear();
											re.Fields[grFieldIndices[i]].Alternatives = null;
											re.Fields[grFieldIndices[i]].IsFound = false;
											re.Confidence -= Fields[grFieldIndices[i]].Weight;
										}
									}
								}
							}
						}
					}
				}

				//verify all results still valid
				Results = Results.Where(p => p.Confidence >= MinConfidence).ToList();
			}

			//sort results and limit amount of results
			SortAndLimitResults();
			}
			finally
			{
			//reset overriding of zones and pages
			Region.SearchablePages = bck_page;
			(OcrSettings as BaseRecognitionSettings).Region.SearchablePages = bck_zone;
			}

			return null;

			// True when any field is whole-word or single-line, or when any field has a positive
			// GroupIndex that matches an entry in Groups.
			bool RequiresAllResults()
			{
				if (Fields.Any(p => p.IsWholeWord || p.IsSingleLine))
				{
					return true;
				}

				var groupIndices = Fields.Select(p => p.GroupIndex).Where(p => p > 0).Distinct().ToList();
				return groupIndices.Any(p => Groups.Any(q => q.Index == p));
			}

			// BestOf sorts by confidence descending, then by Index. Every other type sorts by
			// Index ascending, and LastOf then reverses that order. With MaxResults 2 and LastOf,
			// for example, the two records with the highest Index are kept.
			void SortAndLimitResults()
			{
				if (AlternativeSortType == AlternativeSortTypes.BestOf)
				{
					Results = Results.OrderByDescending(p => p.Confidence).ThenBy(p => p.Index).ToList();
				}
				else
				{
					Results = Results.OrderBy(p => p.Index).ToList();
				}

				if (AlternativeSortType == AlternativeSortTypes.LastOf)
				{
					Results.Reverse();
				}

				if (MaxResults > 0)
				{
					Results = Results.Take(MaxResults).ToList();
				}
			}
		}

		/// <summary>
		/// Builds the cartesian product recursively: each alternative at level lvl is put in front
		/// of every combination of the deeper levels. Those are recomputed for each alternative, so
		/// no list is shared between combinations. An empty list at any level makes the result
		/// empty.
		/// </summary>
		private List<List<IAlternative>> GetCombos(List<List<IAlternative>> altsAll, int lvl)
		{
			var result = new List<List<IAlternative>>();

			var myAlts = altsAll.ElementAt(lvl);

			foreach (var al in myAlts)
			{
				if (lvl < altsAll.Count - 1)
				{
					var otherAltCombos = GetCombos(altsAll, lvl + 1);

					otherAltCombos.ForEach(p => p.Insert(0, al));

					result.AddRange(otherAltCombos);
				}
				else
				{
					result.Add([al]);
				}
			}
			return result;
		}

		/// <summary>
		/// MaxAlternatives 1 adds the AlternativeIndex-th alternative, counted from 1.
		/// MaxAlternatives 0 (no limit) or above 1 merges later alternatives into that one in
		/// place, joined by MergeChars, so A, B, C, D with index 1, maximum 3 and a space give "A B
		/// C". With replaceLast the last result is replaced; otherwise, when nothing fits, an empty
		/// Alternative is added.
		/// </summary>
		private void GenerateFieldAlternatives(ITableLocatorField field, List<IAlternative> alternatives, bool replaceLast)
		{
			if (field.MaxAlternatives == 1)
			{
				if (alternatives.Count >= field.AlternativeIndex)
				{
					if (replaceLast)
					{
						field.Results.Remove(field.Results.Last());
					}
					field.Results.Add(alternatives[field.AlternativeIndex - 1]);
				}
				else if (!replaceLast)
				{
					field.Results.Add(new Alternative());
				}
			}
			if (field.MaxAlternatives > 1 || field.MaxAlternatives == 0)
			{
				if (alternatives.Any())
				{
					var upper = field.MaxAlternatives == 0 ? alternatives.Count : Math.Min(field.MaxAlternatives, alternatives.Count);
					for (int i = field.AlternativeIndex; i < upper; i++)
					{
						alternatives[field.AlternativeIndex - 1].Value += field.MergeChars + alternatives[i].Value;
						alternatives[field.AlternativeIndex - 1].Line.Words.AddRange(alternatives[i].Line.Words);
					}

					if (replaceLast)
					{
						field.Results.Remove(field.Results.Last());
					}
					field.Results.Add(alternatives[field.AlternativeIndex - 1]);
				}
				else if (!replaceLast)
				{
					field.Results.Add(new Alternative());
				}
			}
		}

		public override bool IsRecognitionAbbyy
		{
			get
			{
				// True only when the recognition engine settings are Abbyy settings.
				return (OcrSettings as BaseRecognitionSettings).RecogEngineSettings is OcrEngineAbbyySettings;
			}
		}

		/// <summary>
		/// Appends DatabaseId, DynamicDatabaseFieldName, MaxResults, Fields and Groups under the
		/// base element, using the element names LoadFromXml reads.
		/// </summary>
		public override XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xnMain = base.SaveToXml(xml);


			XmlElement xnDatabase = xml.CreateElement("DatabaseId");
			xnDatabase.InnerText = DatabaseId.ToString();
			xnMain.AppendChild(xnDatabase);

			xnDatabase = xml.CreateElement("DynamicDatabaseFieldName");
			xnDatabase.InnerText = DynamicDatabaseFieldName;
			xnMain.AppendChild(xnDatabase);

			xnDatabase = xml.CreateElement("MaxResults");
			xnDatabase.InnerText = MaxResults.ToString();
			xnMain.AppendChild(xnDatabase);

			//fields
			XmlNode xnFields = xml.CreateElement("Fields");
			xnMain.AppendChild(xnFields);
			foreach (IDatabaseLocatorField f in Fields)
			{
				xnFields.AppendChild(f.SaveToXml(xml));
			}

			//groups
			var _xGroups = xml.CreateElement("Groups");
			xnMain.AppendChild(_xGroups);
			foreach (IDatabaseLocatorGroup g in Groups)
			{
				_xGroups.AppendChild((g as DatabaseLocatorGroup).SaveToXml(xml));
			}

			return xnMain;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);

			// The DatabaseId setter ignores Guid.Empty, so an empty id leaves the current id
			// unchanged.
			DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);
			DynamicDatabaseFieldName = SettingsLoader.LoadString(xnMain, "DynamicDatabaseFieldName", optional);
			MaxResults = SettingsLoader.LoadInteger(xnMain, "MaxResults", optional);

			// Fields are always cleared and rebuilt from the XML, but Groups are replaced only
			// when Group nodes exist; otherwise the constructor's five default groups remain.
			XmlNodeList xnlFields = xnMain.SelectNodes("Fields/Field");
			Fields.Clear();
			foreach (XmlNode xnField in xnlFields)
			{
				DatabaseLocatorField f = new DatabaseLocatorField();
				Fields.Add(f.LoadFromXml(xnField, optional));
			}

			//groups
			var _gs = xnMain.SelectNodes("Groups/Group");
			if (_gs.Count > 0)
			{
				Groups.Clear();
				foreach (XmlNode xnr in _gs)
				{
					var gr = new DatabaseLocatorGroup();
					Groups.Add(gr.LoadFromXml(xnr, optional) as IDatabaseLocatorGroup);
				}
			}

			return this;
		}

		/// <summary>
		/// Besides reporting problems, this method changes Fields. Fields without a matching column
		/// are removed, the rest are reordered to match the columns, and errors during this step
		/// are swallowed. The single-line rules are then checked against the updated list.
		/// </summary>
		public override List<ValidateResult> Validate()
		{
			List<ValidateResult> results = base.Validate();

			if (Database == null)
			{
				results.Add(new ValidateResult("Database locator has no database set"));
			}
			else
			{
				try
				{
					foreach (var field in Fields)
					{
						// Double quotes in a field name are ignored, here and when the fields are matched below.
						if (!Database.SelectedColumns.Any(p => p.Equals(field.Name.Replace("\"", ""), StringComparison.InvariantCultureIgnoreCase)))
						{
							// Each field without a column adds its own message, and a count
							// mismatch below adds one more.
							results.Add(new ValidateResult("Field '" + field.Name + "' has no corresponding field in the database"));
						}
					}

					if (Database.SelectedColumns.Count != Fields.Count)
					{
						results.Add(new ValidateResult("Field mismatch between database and locator"));
					}
				}
				catch (Exception ex)
				{
					results.Add(new ValidateResult("Error loading database preview: " + ex.Message));
				}

				//Remove additional fields not existing in database anymore
				try
				{
					List<IDatabaseLocatorField> newFields = new List<IDatabaseLocatorField>();
					foreach (var column in Database.SelectedColumns)
					{
						//check if field not already defined
						var field = Fields.FirstOrDefault(p => p.Name.Replace("\"", "").Equals(column, StringComparison.InvariantCultureIgnoreCase));
						if (field != null)
						{
							newFields.Add(field);
						}
					}
					Fields = newFields;
				}
				catch (Exception)
				{ }
			}

			foreach (var field in Fields)
			{
				if (field.IsWholeWord && !field.IsSingleLine)
				{
					results.Add(new ValidateResult($"Field '{field.Name}' is marked as whole words and must always be part of a single line" ));
				}
				if (field.GroupIndex > 0 && !field.IsSingleLine)
				{
					results.Add(new ValidateResult($"Field '{field.Name}' is part of a group and must always be part of a single line"));
				}
			}

			return results;
		}

		/// <summary>
		/// Yields the base components first and then each field's child components, lazily.
		/// </summary>
		public override IEnumerable<IItemsCopyPaste> GetChildComponents()
		{
			foreach (IItemsCopyPaste item in base.GetChildComponents())
			{
				yield return item;
			}

			foreach (var item in Fields)
			{
				foreach (IItemsCopyPaste subitem in item.GetChildComponents())
				{
					yield return subitem;
				}
			}
		}

		public override void StoreItems()
		{
			base.StoreItems();

			if(Database != null)
			{
				// The resolved database is stored along with the base components and each field's
				// items.
				StoredComponents.Add(Database);
			}

			foreach (var item in Fields)
			{
				item.StoreItems();
			}
		}

		public override void UnStoreItems()
		{
			base.UnStoreItems();

			foreach (var item in Fields)
			{
				item.UnStoreItems();
			}
		}

		/// <summary>
		/// Checks the base, then every field, and finally the locator's own DatabaseId.
		/// </summary>
		public override bool HasComponentId(Guid id)
		{
			if (base.HasComponentId(id))
			{
				return true;
			}

			foreach (var item in Fields)
			{
				if (item.HasComponentId(id)) { return true; }
			}

			return DatabaseId.Equals(id);
		}

		public override void ReplaceComponentId(Guid oldId, Guid newId)
		{
			base.ReplaceComponentId(oldId, newId);

			// Replacing with Guid.Empty has no effect on the database, because the setter ignores
			// it.
			if (DatabaseId.Equals(oldId))
			{
				DatabaseId = newId;
			}

			foreach (var item in Fields)
			{
				item.ReplaceComponentId(oldId, newId);
			}
		}
	}
}
