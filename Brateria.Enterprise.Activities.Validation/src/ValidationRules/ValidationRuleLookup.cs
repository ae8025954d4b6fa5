/*
 * Checks extracted field values against a local or relational database and, when a rule field is
 * set to replace, copies the matching record's column values back into the fields. ExecuteMulti
 * picks the database first. It uses the configured id, or, at run time, a database named by
 * another field's value. It then collects the search fields linked through the document and batch
 * validation fields, runs SearchLocalDb or SearchRelationalDb for each alternative index, and
 * writes the outcome onto every linked field's alternative. TryBuildRelationalLookupQuery turns
 * search values into a parameterized SELECT, ValidateAlternatives checks one alternative on its
 * own, and the XML, Validate and StoreItems members persist the settings and keep Fields in the
 * database's column order, which the positional lookups rely on.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules;

[Serializable]
public class ValidationRuleLookup : ValidationRuleBase, IValidationRuleLookup, IValidationRuleMulti
{
	/// <summary>
	/// Guid.Empty here means no database; the Database getter then returns null.
	/// </summary>
	private Guid _databaseId;

	/// <summary>
	/// Optional static hooks that a host attaches to resolve databases; invoking the event yields
	/// the result of the last attached handler.
	/// </summary>
	public static event Func<Guid, BaseDataset> GetDatabase;
	/// <summary>
	/// Used only for the dynamic database; without a handler the name is matched case-insensitively
	/// against DatabasesCollection.AllItems.
	/// </summary>
	public static event Func<string, BaseDataset> GetDatabaseByName;

	public override ValidationRuleTypes ValidationRuleType => ValidationRuleTypes.Lookup;

	/// <summary>
	/// Fields starts empty, so GenerateFields, LoadFromXml and Validate can clear or read it
	/// without a null check.
	/// </summary>
	public ValidationRuleLookup()
	{
		Fields = new List<IValidationRuleField>();
	}

	/// <summary>
	/// Optional alias of the field which contains the database which will be used for the lookup. This overrides the setting in the database dropdown
	/// </summary>
	public string DynamicDatabaseFieldName { get; set; }
	/// <summary>
	/// The setter ignores Guid.Empty and keeps the current id, so an empty id loaded from XML or
	/// passed to ReplaceComponentId leaves the database unchanged; only Database = null clears it.
	/// </summary>
	public Guid DatabaseId
	{
		get { return _databaseId; }
		set
		{
			if (!value.Equals(Guid.Empty))
			{
				_databaseId = value;
			}
		}
	}
	/// <summary>
	/// Resolution order: an empty id gives null; otherwise a BaseDatabase already kept in
	/// StoredComponents (added by StoreItems) wins, then the GetDatabase hook, then
	/// DatabasesCollection. The getter runs again on every access.
	/// </summary>
	public BaseDatabase Database
	{
		get
		{
			if (_databaseId.Equals(Guid.Empty))
			{
				return null;
			}
			BaseDatabase firstOrDefault = StoredComponents.OfType<BaseDatabase>().FirstOrDefault();
			if (firstOrDefault != null)
			{
				return firstOrDefault;
			}
			if (GetDatabase != null)
			{
				return GetDatabase(_databaseId) as BaseDatabase;
			}
			return DatabasesCollection.GetItem(_databaseId) as BaseDatabase;
		}
		// Writes the field directly, so null can clear the id, which the DatabaseId setter would
		// refuse.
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
	/// Read by ExecuteMulti only when a search returns more than one record; values other than
	/// RequireValidation and TakeFirst make it throw.
	/// </summary>
	public MultiRecordHandling MultiRecordHandling { get; set; }
	/// <summary>
	/// Show a dialog asking the user if the current value is valid (default False)
	/// </summary>
	public bool IsShowDialogOnInvalid { get; set; }
	/// <summary>
	/// Force server to perform an asterisk* search when checking if the records are found (to include numeric identifiers with extra separators). Default false meaning that server may do this wildcard search if neccessary
	/// </summary>
	public bool IsRequireWildcard { get; set; }
	/// <summary>
	/// The caption shown in the interactive dialog. If left empty a default caption will be used
	/// </summary>
	public string DialogCaption { get; set; }

	/// <summary>
	/// Rebuilds Fields to follow database.SelectedColumns in order, reusing an existing field whose
	/// name matches case-insensitively so its settings survive. Example: Fields [B, X] with columns
	/// [A, B] becomes [new A, existing B], and X is dropped.
	/// </summary>
	public void GenerateFields()
	{
		BaseDatabase database = this.Database;
		if (database != null)
		{
			List<IValidationRuleField> list = new();

			foreach (string column in database.SelectedColumns)
			{
				IValidationRuleField field = Fields.FirstOrDefault(p => p.Name.Equals(column, StringComparison.InvariantCultureIgnoreCase));
				
				if (field != null)
				{
					list.Add(field);
				}
				else
				{
					list.Add(new ValidationRuleLookupField() { Name = column });
				}
			}
			Fields = list;
		}
		else
		{
			// With no resolvable database every field is removed.
			Fields.Clear();
		}
	}

	/// <summary>
	/// Position matters: the field at index i is read from column i of every found record, through
	/// FindIndex in ExecuteMulti and ValidateAlternatives.
	/// </summary>
	public List<IValidationRuleField> Fields { get; set; }

	/// <summary>
	/// Starts from a valid result. ret.IsValidAll turns false and ret.ErrDescription takes the
	/// message of the last failing alternative, while IsValidAny turns true once any alternative
	/// validates. The outcome is written onto each linked alternative's Value, Line, RecordIndex,
	/// RecordDatabaseId, ErrDescription and IsValidationRuleValid.
	/// </summary>
	public IValidationRuleResult ExecuteMulti(Brateria.Enterprise.Common.Structures.WorkflowDocument doc, List<IExtractionResult> results, IDocumentProcess docProcess, int processId, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null, int alternativeIndex = 0)
	{
		ValidationRuleResult ret = new ValidationRuleResult(true);
		progress.Report(new($"Executing Validation rule: {this.Name}", processId, ProgressTypes.Message));

		// Its DocumentValFields and BatchValFields decide which extraction fields are linked to
		// this rule.
		ValidationSettings activityValidationSettings = validationSettings as ValidationSettings;

		BaseDatabase db = Database;

		// Outside the designer, the value of the named field picks the database by name; in the
		// designer the configured Database is used.
		if (!string.IsNullOrWhiteSpace(DynamicDatabaseFieldName) && Global.ExecutingAssembly != ExecutingAssembly.Designer)
		{
			// Document-level fields are searched before batch-level fields from docProcess.
			IExtractionResult dynamicDbField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
			if (dynamicDbField == null)
			{
				dynamicDbField = docProcess.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
				if (dynamicDbField == null)
				{
					throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database validatio rule '{Name}' does not exist as a document or batch field");
				}
			}

			if (GetDatabaseByName != null)
			{
				db = GetDatabaseByName(dynamicDbField.Value) as BaseDatabase;
			}
			else
			{
				db = DatabasesCollection.AllItems.FirstOrDefault(p => p.Name.Equals(dynamicDbField.Value, StringComparison.InvariantCultureIgnoreCase)) as BaseDatabase;
			}
			if (db == null)
			{
				throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database validation rule '{Name}' value '{dynamicDbField.Value}' is not a valid local or relational database");
			}
			// The dynamic database must expose the same columns in the same order as Fields,
			// because values are mapped by position; Fields [Id, Name] against columns [Name, Id]
			// throws.
			bool fieldMatchFound = false;
			if (db.SelectedColumns.Count == Fields.Count)
			{
				fieldMatchFound = true;
				for (int i = 0; i < Fields.Count; i++)
				{
					if (!Fields[i].Name.Equals(db.SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase))
					{
						fieldMatchFound = false;
						break;
					}
				}
			}
			if (!fieldMatchFound)
			{
				throw new Exception($"Invalid fieldmapping between database locator '{Name}' and its dynamically defined database '{db.Name}'. Fieldmappings must match in order, amount and fieldnames ");
			}
		}

		// Reached with null when no id is configured, or when the configured id cannot be
		// resolved.
		if (db == null)
		{
			throw new Exception("Database not set");
		}

		// Any exception inside is first written onto the linked alternatives by the catch block
		// and then rethrown.
		try
		{
			List<LocalDbData> foundResults = new List<LocalDbData>();

			List<ValidationRuleLookupField> searchFields = new List<ValidationRuleLookupField>();

			// A validation field links through ValidationRuleId or ValidationRuleId2, and the
			// lookup field comes from whichever slot holds one. Only IsSearch fields feed the
			// query; the others only receive values.
			foreach (ValidationField valField in activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)))
			{
				var ruleField = valField.ValidationRuleField as ValidationRuleLookupField ?? valField.ValidationRuleField2 as ValidationRuleLookupField;
				if (ruleField.IsSearch)
				{
					searchFields.Add(ruleField);
				}
			}
			// Outside the designer exactly one index is processed: the half-open range from
			// alternativeIndex to alternativeIndex + 1.
			int alternativeEnd = alternativeIndex + 1;
			int alternativeStart = alternativeIndex;
			// The designer covers every alternative of the first linked field present in results;
			// a table column with 4 rows runs indices 0 to 3, and with no such field only index 0
			// runs.
			if (Global.ExecutingAssembly == ExecutingAssembly.Designer)
			{
				//execute all alternatives
				alternativeStart = 0;
				alternativeEnd = 1;
				foreach (ValidationField valField in activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)))
				{
					var ruleField = valField.ValidationRuleField as ValidationRuleLookupField ?? valField.ValidationRuleField2 as ValidationRuleLookupField;
					var field = results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
					if (field == null)
					{
						continue;
					}
					alternativeEnd = field.Alternatives.Count;
					break;
				}
			}

			for (alternativeIndex = alternativeStart; alternativeIndex < alternativeEnd; alternativeIndex++)
			{
				// Set by the search: true when no search field held a non-blank value, which lets
				// AllowEmptyField accept an empty lookup.
				bool allSearchesEmpty = false;
				switch (db.DatabaseType)
				{
					case DatabaseTypes.LocalDatabase:

						(foundResults, allSearchesEmpty) = SearchLocalDb(searchFields, results, alternativeIndex, activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)).ToList(), db as LocalDatabase);

						// When the full search did not give exactly one record, it is repeated
						// with only the required search fields. Example: required customer id plus
						// optional place gives 0 records, so it retries by id alone. If every
						// search field is optional, the first result stands.
						if (foundResults.Count != 1 && searchFields.Any(p => p.IsSearchOptional)) //zero or multiple results was found and there are optional search fields, try those. This method allows searches like "search by customerid, if none was found (not selected) but a placename was extracted, search for that bnetween quotes placename"
						{
							//search every field except for the optional fields
							if (searchFields.Any(p => !p.IsSearchOptional))
							{
								(foundResults, allSearchesEmpty) = SearchLocalDb(searchFields.Where(p => !p.IsSearchOptional).ToList(), results, alternativeIndex, activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)).ToList(), db as LocalDatabase);
							}
						}
						break;
					case DatabaseTypes.RelationalDatabase:
						(foundResults, allSearchesEmpty) = SearchRelationalDb(searchFields, results, alternativeIndex, activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)).ToList(), db as RelationalDatabase);
						// Same fallback as for the local database, through the relational query
						// builder.
						if (foundResults.Count != 1 && searchFields.Any(p => p.IsSearchOptional))   //zero or multiple results was found and there are optional search fields, try those. This method allows searches like "search by customerid, if none was found (not selected) but a placename was extracted, search for that bnetween quotes placename"
						{
							//search every field except for the optional fields
							if (searchFields.Any(p => !p.IsSearchOptional))
							{
								(foundResults, allSearchesEmpty) = SearchRelationalDb(searchFields.Where(p => !p.IsSearchOptional).ToList(), results, alternativeIndex, activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)).ToList(), db as RelationalDatabase);
							}
						}
						break;
					default:
						throw new Exception("Unhandled database type: " + db.DatabaseType.ToString());
				}

				//no searchfields in the db, this happens if a table/multiple field contains only fields that are not in the searchfields (like 'contains sentence 10 mail')
				if (!searchFields.Any())
				{
					// Without search fields nothing counts as a match, so every linked field takes
					// the not-found branch below.
					foundResults = new();
				}

				// Writes the outcome for the current alternative index onto each linked field; the
				// three foundResults.Count branches below exclude each other.
				foreach (ValidationField valField in activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)))
				{
					var ruleField = valField.ValidationRuleField as ValidationRuleLookupField ?? valField.ValidationRuleField2 as ValidationRuleLookupField;

					// Position of this rule field in Fields, used as the column index into the
					// found record's Fields.
					int subFieldIndex = this.Fields.FindIndex(p => p.Name.Equals(ruleField.Name, StringComparison.InvariantCultureIgnoreCase));
					var field = results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
					// Such a field is reported through progress and skipped, not treated as an
					// error.
					if (field == null) //subfields are already updated but when telling where(s) the validation rule belongs the field is not yet configured. Ignore it.
					{
						progress.Report(new("Extraction field '" + valField.Name + "' does not exist yet and its validation rule will be ignored", processId, ProgressTypes.Message));
						continue;
					}
					// Guarantees alternative 0 exists, so a field with no value can still be
					// indexed and marked.
					if (!field.Alternatives.Any())
					{
						field.Alternatives.Add(new Brateria.Enterprise.Common.Structures.Alternative());
					}
					// A single-value field cannot be indexed beyond 0. The throw lands in the
					// catch block below, which marks the fields and rethrows.
					if (field.Alternatives.Count == 1 && alternativeIndex > 0)
					{
						//multi validation rules cannot span single value fields. Need to configure the table to a table column for this to work
						throw new Exception("Field '" + field.ExtractionField.Name + "' belongs to a multi validation rule containing a table but is not a table field itself. Please add it to the same table as the other fields");
					}
					var currAlternative = field.Alternatives[alternativeIndex];
					// Not found: the record link is cleared. Replace fields that are not required
					// search input are blanked, so a required search value the user typed stays
					// visible.
					if (foundResults.Count == 0)
					{
						currAlternative.RecordIndex = null;
						if (ruleField.IsReplace)
						{
							if (!ruleField.IsSearch || ruleField.IsSearchOptional)
							{
								currAlternative.Line = null;
								currAlternative.Value = "";
							}
						}

						// An entirely empty search is accepted as valid when the rule allows empty
						// fields, and replace fields are blanked.
						if (allSearchesEmpty && this.AllowEmptyField)
						{
							if (ruleField.IsReplace)
							{
								currAlternative.Line = null;
								currAlternative.Value = "";
							}
							currAlternative.ErrDescription = "";
							currAlternative.IsValidationRuleValid = true;
							ret.IsValidAny = true;
						}
						else
						{
							currAlternative.ErrDescription = "Value was not found in the database";
							currAlternative.IsValidationRuleValid = false;
							ret.ErrDescription = currAlternative.ErrDescription;
							ret.IsValidAll = false;
						}
					}
					// Exactly one record: replace fields take that record's column value.
					if (foundResults.Count == 1)
					{
						if (ruleField.IsReplace)
						{
							currAlternative.Value = foundResults.First().Fields[subFieldIndex].Key;
							if (currAlternative.Value == null || !currAlternative.Value.Equals(foundResults.First().Fields[subFieldIndex].Key, StringComparison.InvariantCultureIgnoreCase))
							{
								currAlternative.Line = null;
							}
							// The stored record id and database id are read back by the search
							// methods, which narrow a later multi-record result down to this
							// record.
							currAlternative.RecordIndex = foundResults.First().RecordId;
							currAlternative.RecordDatabaseId = this.DatabaseId;
						}
						currAlternative.ErrDescription = "";
						currAlternative.IsValidationRuleValid = true;
						ret.IsValidAny = true;
					}
					if (foundResults.Count > 1)
					{
						switch (this.MultiRecordHandling)
						{
							// There is no single record to copy from, so non-search replace fields
							// are blanked, while search fields keep the user's input.
							case MultiRecordHandling.RequireValidation:
								if (ruleField.IsReplace && !ruleField.IsSearch)
								{
									currAlternative.Line = null;
									currAlternative.Value = "";
								}
								currAlternative.RecordIndex = null;
								currAlternative.ErrDescription = "Multiple results found";
								currAlternative.IsValidationRuleValid = false;
								ret.ErrDescription = currAlternative.ErrDescription;
								ret.IsValidAll = false;
								break;
							// TakeFirst treats the first record as the match, but unlike the
							// single-record branch it leaves Line unchanged.
							case MultiRecordHandling.TakeFirst:
								if (ruleField.IsReplace)
								{
									currAlternative.Value = foundResults.First().Fields[subFieldIndex].Key;
									currAlternative.RecordDatabaseId = this.DatabaseId;
								}
								currAlternative.RecordIndex = foundResults.First().RecordId;
								currAlternative.ErrDescription = "";
								currAlternative.IsValidationRuleValid = true;
								ret.IsValidAny = true;
								break;
							default:
								throw new Exception("Unhandled multiresulthandling: " + this.MultiRecordHandling.ToString());
						}
					}
				}
			}
			return ret;
		}
		catch (Exception ex)
		{
			// Marks each linked field's alternative at the current alternativeIndex as invalid
			// with the exception message and blanks non-search replace fields. The rethrow then
			// passes the failure on to the caller as well.
			foreach (ValidationField valField in activityValidationSettings.DocumentValFields.Union(activityValidationSettings.BatchValFields).Where(p => p.ValidationRuleId.Equals(Id) || p.ValidationRuleId2.Equals(Id)))
			{
				var ruleField = valField.ValidationRuleField as ValidationRuleLookupField ?? valField.ValidationRuleField2 as ValidationRuleLookupField;

				var field = results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
				if (field == null) //subfields are already updated but when telling where(s) the validation rule belongs the field is not yet configured. Ignore it.
				{
					progress.Report(new("Extraction field '" + valField.Name + "' does not exist yet and its validation rule will be ignored", processId, ProgressTypes.Message));
					continue;
				}
				if (!field.Alternatives.Any())
				{
					field.Alternatives.Add(new Brateria.Enterprise.Common.Structures.Alternative());
				}
				// Unlike the main loop, single-value fields beyond index 0 are skipped here, so
				// this block does not throw again.
				if (field.Alternatives.Count == 1 && alternativeIndex > 0) //to add a single validation rule to a table
				{
					continue;
				}
				var currAlternative = field.Alternatives[alternativeIndex];
				if (ruleField.IsReplace && !ruleField.IsSearch)
				{
					currAlternative.Line = null;
					currAlternative.Value = "";
					currAlternative.RecordIndex = null;
				}

				currAlternative.ErrDescription = "Database validation error: " + ex.Message;
				currAlternative.IsValidationRuleValid = false;
				ret.ErrDescription = currAlternative.ErrDescription;
				ret.IsValidAll = false;
			}
			throw;
		}
	}

	/// <summary>
	/// Builds a map from rule field name to non-blank search value and passes it to
	/// db.GetRecordsByQuery. If a required search field is blank, it returns an empty list at once,
	/// without querying. The bool returned is the empty-search flag used by ExecuteMulti.
	/// </summary>
	private (List<LocalDbData>, bool) SearchLocalDb(List<ValidationRuleLookupField> searchFields, List<IExtractionResult> results, int alternativeIndex, List<ValidationField> valFields, Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase db)
	{
		bool allSearchesEmpty = true;
		List<LocalDbData> foundResults = new();

		string recordIndex = null;
		Dictionary<string, string> words = new();
		foreach (ValidationRuleLookupField ruleField in searchFields)
		{
			ValidationField valField = valFields.FirstOrDefault(p => ((p.ValidationRuleField as ValidationRuleLookupField)?.Name.Equals(ruleField.Name, StringComparison.InvariantCultureIgnoreCase) ?? false) || ((p.ValidationRuleField2 as ValidationRuleLookupField)?.Name.Equals(ruleField.Name, StringComparison.InvariantCultureIgnoreCase) ?? false));
			var field = results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));

			if (field != null)
			{
				if (!field.Alternatives.Any())
				{
					field.Alternatives.Add(new Brateria.Enterprise.Common.Structures.Alternative());
				}
				var alternative = field.Alternatives[alternativeIndex];
				if (!string.IsNullOrWhiteSpace(alternative.Value))
				{
					allSearchesEmpty = false;
				}

				// A stored record id counts only when it was set for this rule's DatabaseId and
				// the database defines a record id column; if several fields carry one, the last
				// wins.
				if (!string.IsNullOrEmpty(alternative.RecordIndex) && alternative.RecordDatabaseId == DatabaseId && !string.IsNullOrWhiteSpace(db.RecordIdColumn))
				{
					recordIndex = alternative.RecordIndex;
				}

				if (!string.IsNullOrWhiteSpace(alternative.Value))
				{
					// Keys are rule field names, so two search fields with the same name make
					// Dictionary.Add throw.
					words.Add(ruleField.Name, alternative.Value);
				}
				else if (!ruleField.IsSearchOptional) //required but empty text entered, resulting into no results for sure, save time and skip database query
				{
					// A blank required value can match nothing, so the query is skipped and the
					// empty-search flag is returned as true.
					return (foundResults, true);
				}
			}
		}

		(List<LocalDbData> Records, bool) ret = (db.GetRecordsByQuery(words), allSearchesEmpty);
		//record id overrides everything else
		if (!string.IsNullOrEmpty(recordIndex))
		{
			//if record ID was found eariler, and the id itself is included in the result set, remove everything but the ID. Otherwise do nothing, keep everything
			var indexMatch = ret.Records.FirstOrDefault(p => p.Fields[db.RecordIdColumnIndex].ResultValue.Equals(recordIndex, StringComparison.InvariantCultureIgnoreCase));
			// Example: records with ids 7, 9 and 12 and a pinned "9" leave only record 9; a pinned
			// "15" matches none, so all three stay.
			if (indexMatch != null)
			{
				ret.Records.RemoveAll(p => p != indexMatch);
			}
		}
		return ret;
	}

	/// <summary>
	/// Delegates query building to TryBuildRelationalLookupQuery. When no query results (a required
	/// value is blank, or there are no conditions), it returns an empty list with the builder's
	/// empty-search flag. Otherwise it narrows the result to a pinned record the same way
	/// SearchLocalDb does.
	/// </summary>
	private (List<LocalDbData>, bool) SearchRelationalDb(List<ValidationRuleLookupField> searchFields, List<IExtractionResult> results, int alternativeIndex, List<ValidationField> valFields, RelationalDatabase db)
	{
		if (!TryBuildRelationalLookupQuery(searchFields, results, alternativeIndex, valFields, db, out RelationalLookupQuery relationalQuery))
		{
			return (new(), relationalQuery.AllSearchesEmpty);
		}

		(List<LocalDbData> Records, bool) ret = (db.GetRecordsByQuery(relationalQuery.Query, relationalQuery.Parameters), relationalQuery.AllSearchesEmpty);
		//record id overrides everything else
		if (!string.IsNullOrEmpty(relationalQuery.RecordIndex))
		{
			//if record ID was found eariler, and the id itself is included in the result set, remove everything but the ID. Otherwise do nothing, keep everything
			var indexMatch = ret.Records.FirstOrDefault(p => p.Fields[db.RecordIdColumnIndex].ResultValue.Equals(relationalQuery.RecordIndex, StringComparison.InvariantCultureIgnoreCase));
			// Only the pinned record is kept when it appears among the results.
			if (indexMatch != null)
			{
				ret.Records.RemoveAll(p => p != indexMatch);
			}
		}
		return ret;
	}

	/// <summary>
	/// For each search field that is linked and present in results, a non-blank value adds one
	/// equality condition and one parameter. A blank optional value is skipped, while a blank
	/// required value returns false with AllSearchesEmpty set to true. It also returns false when
	/// no condition was added.
	/// </summary>
	internal static bool TryBuildRelationalLookupQuery(List<ValidationRuleLookupField> searchFields, List<IExtractionResult> results, int alternativeIndex, List<ValidationField> valFields, RelationalDatabase db, out RelationalLookupQuery relationalQuery)
	{
		Dictionary<string, string> parameters = new();
		List<string> conditions = new();
		bool allSearchesEmpty = true;
		string recordIndex = null;

		foreach (ValidationRuleLookupField ruleField in searchFields)
		{
			ValidationField valField = valFields.FirstOrDefault(p => ((p.ValidationRuleField as ValidationRuleLookupField)?.Name.Equals(ruleField.Name, StringComparison.InvariantCultureIgnoreCase) ?? false) || ((p.ValidationRuleField2 as ValidationRuleLookupField)?.Name.Equals(ruleField.Name, StringComparison.InvariantCultureIgnoreCase) ?? false));
			// Search fields with no linked validation field, or whose extraction field is absent,
			// are skipped rather than failing.
			if (valField == null)
			{
				continue;
			}

			var field = results.FirstOrDefault(p => p.ExtractionField.Name.Equals(valField.Name, StringComparison.InvariantCultureIgnoreCase));
			if (field == null)
			{
				continue;
			}

			if (!field.Alternatives.Any())
			{
				field.Alternatives.Add(new Brateria.Enterprise.Common.Structures.Alternative());
			}
			var alternative = field.Alternatives[alternativeIndex];
			if (!string.IsNullOrWhiteSpace(alternative.Value))
			{
				allSearchesEmpty = false;
			}

			// Unlike SearchLocalDb, the stored database id is compared with the resolved db.Id, so
			// this check follows a dynamically chosen database.
			if (!string.IsNullOrEmpty(alternative.RecordIndex) && alternative.RecordDatabaseId == db.Id && !string.IsNullOrWhiteSpace(db.RecordIdColumn))
			{
				recordIndex = alternative.RecordIndex;
			}

			if (string.IsNullOrWhiteSpace(alternative.Value))
			{
				if (ruleField.IsSearchOptional)
				{
					continue;
				}
				relationalQuery = new RelationalLookupQuery(string.Empty, parameters, true, recordIndex);
				return false;
			}

			// Only the column name is interpolated into SQL text, after passing
			// ValidateSqlIdentifier; search values travel only as parameters.
			string safeColumnName = RelationalDatabase.ValidateSqlIdentifier(ruleField.Name);
			// Names come from the count of parameters added so far, so the first added condition
			// gets p0 and the next p1; skipped fields use up no number.
			string parameterName = $"p{parameters.Count}";
			// Oracle uses the colon prefix for bind parameters and SQL Server the at sign.
			string parameterReference = (db.DbType == RelationalDbTypes.Oracle) ? $":{parameterName}" : $"@{parameterName}";
			// With IgnoreLeadingZeros both sides drop leading zeros: the value here and the column
			// in SQL. For example, "00420" is searched as "420".
			string searchValue = ruleField.IgnoreLeadingZeros ? alternative.Value.TrimStart('0') : alternative.Value;

			// For SQL Server, PATINDEX finds the first non-zero character of the column with '.'
			// appended, and SUBSTRING starts there. "00420" gives position 3 and then "420"; "000"
			// gives position 4 at the '.', then "", which matches a value of "000" trimmed to "".
			// Oracle uses LTRIM. Any other database type throws.
			string condition = db.DbType switch
			{
				RelationalDbTypes.SqlServer =>
					ruleField.IgnoreLeadingZeros
						? $"SUBSTRING({safeColumnName}, PATINDEX('%[^0]%', {safeColumnName}+'.'), LEN({safeColumnName})) = {parameterReference}"
						: $"{safeColumnName} = {parameterReference}",
				RelationalDbTypes.Oracle =>
					ruleField.IgnoreLeadingZeros
						? $"LTRIM({safeColumnName}, '0') = {parameterReference}"
						: $"{safeColumnName} = {parameterReference}",
				_ => throw new Exception("Unhandled database type: " + db.DbType.ToString())
			};

			conditions.Add(condition);
			parameters.Add(parameterName, searchValue);
		}

		// Every search field was skipped or blank-optional, so no query is built.
		if (!conditions.Any())
		{
			relationalQuery = new RelationalLookupQuery(string.Empty, parameters, allSearchesEmpty, recordIndex);
			return false;
		}

		// All conditions are joined with AND, so a record must match every supplied search value;
		// the table reference comes from db.GetSafeTableReference.
		string query = "SELECT * FROM " + db.GetSafeTableReference() + " WHERE " + string.Join(" AND ", conditions);
		relationalQuery = new RelationalLookupQuery(query, parameters, allSearchesEmpty, recordIndex);
		return true;
	}

	/// <summary>
	/// Query is an empty string whenever the builder returns false; RecordIndex is the pinned
	/// record id, or null.
	/// </summary>
	internal sealed record RelationalLookupQuery(string Query, IReadOnlyDictionary<string, string> Parameters, bool AllSearchesEmpty, string RecordIndex);

	/// <summary>
	/// Resolves the database the same way as ExecuteMulti, then checks one alternative. A local
	/// database matches when the record's column at subField's position in Fields equals the value,
	/// ignoring case. A relational database delegates to SearchAlternative. DatabaseTypes.None, or
	/// no match, returns an invalid result.
	/// </summary>
	public override IValidationRuleResult ValidateAlternatives(WorkflowDocument doc, IExtractionResult field, IAlternative currAlternative, IValidationRuleField subField, IDocumentProcess docProcess, IProgress<ProgressMessage> progress, CancellationToken ct, SettingsProfile validationSettings = null)
	{
		BaseDatabase db = Database;

		if (!string.IsNullOrWhiteSpace(DynamicDatabaseFieldName) && Global.ExecutingAssembly != ExecutingAssembly.Designer)
		{
			IExtractionResult dynamicDbField = doc.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
			if (dynamicDbField == null)
			{
				dynamicDbField = docProcess.ExtractionResults.Results.FirstOrDefault(p => p.ExtractionField.Name.Equals(DynamicDatabaseFieldName, StringComparison.InvariantCultureIgnoreCase));
				if (dynamicDbField == null)
				{
					throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database validatio rule '{Name}' does not exist as a document or batch field");
				}
			}

			if (GetDatabaseByName != null)
			{
				db = GetDatabaseByName(dynamicDbField.Value) as BaseDatabase;
			}
			else
			{
				db = DatabasesCollection.AllItems.FirstOrDefault(p => p.Name.Equals(dynamicDbField.Value, StringComparison.InvariantCultureIgnoreCase)) as BaseDatabase;
			}
			if (db == null)
			{
				throw new Exception($"Dynamic database field '{DynamicDatabaseFieldName}' of database validation rule '{Name}' value '{dynamicDbField.Value}' is not a valid local or relational database");
			}
			bool fieldMatchFound = false;
			if (db.SelectedColumns.Count == Fields.Count)
			{
				fieldMatchFound = true;
				for (int i = 0; i < Fields.Count; i++)
				{
					if (!Fields[i].Name.Equals(db.SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase))
					{
						fieldMatchFound = false;
						break;
					}
				}
			}
			if (!fieldMatchFound)
			{
				throw new Exception($"Invalid fieldmapping between database locator '{Name}' and its dynamically defined database '{db.Name}'. Fieldmappings must match in order, amount and fieldnames ");
			}
		}

		if (db == null)
		{
			throw new Exception("Database not set");
		}

		// LoadDataList runs for every database type before the switch, though only the local
		// branch reads records.
		db.LoadDataList();
		List<LocalDbData> records = db.DataList;

		int index = Fields.FindIndex(p => p.Name.Equals(subField.Name, StringComparison.InvariantCultureIgnoreCase));
		switch (db.DatabaseType)
		{
			case DatabaseTypes.LocalDatabase:
				foreach (var record in records)
				{
					if (record.Fields[index].Key.Equals(currAlternative.Value, StringComparison.InvariantCultureIgnoreCase))
					{
						return new ValidationRuleResult(true);
					}
				}
				break;
			case DatabaseTypes.RelationalDatabase:
				var relDb = db as RelationalDatabase;
				return new ValidationRuleResult(relDb.SearchAlternative(currAlternative, subField.Name, (subField as ValidationRuleLookupField).IgnoreLeadingZeros));
			case DatabaseTypes.None:
				break;
			default:
				throw new Exception("Unhandled validation rule database type: " + db.DatabaseType.ToString());
		}
		return new ValidationRuleResult(false);
	}
	/// <summary>
	/// Element names must match those read in LoadFromXml. MultiRecordHandling is written as its
	/// integer value, booleans as "True" or "False", and each rule field is nested under a Fields
	/// element through its own SaveToXml.
	/// </summary>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		XmlElement xnRoot = base.SaveToXml(xml);

		XmlElement xnComponent = xml.CreateElement("DatabaseId");
		xnComponent.InnerText = this.DatabaseId.ToString();
		xnRoot.AppendChild(xnComponent);

		xnComponent = xml.CreateElement("DynamicDatabaseFieldName");
		xnComponent.InnerText = this.DynamicDatabaseFieldName;
		xnRoot.AppendChild(xnComponent);

		xnComponent = xml.CreateElement("MultiRecordHandling");
		xnComponent.InnerText = ((int)this.MultiRecordHandling).ToString();
		xnRoot.AppendChild(xnComponent);

		xnComponent = xml.CreateElement("IsShowDialogOnInvalid");
		xnComponent.InnerText = this.IsShowDialogOnInvalid.ToString();
		xnRoot.AppendChild(xnComponent);

		xnComponent = xml.CreateElement("IsRequireWildcard");
		xnComponent.InnerText = this.IsRequireWildcard.ToString();
		xnRoot.AppendChild(xnComponent);

		xnComponent = xml.CreateElement("DialogCaption");
		xnComponent.InnerText = this.DialogCaption;
		xnRoot.AppendChild(xnComponent);

		XmlNode xnSubFields = xml.CreateElement("Fields");
		xnRoot.AppendChild(xnSubFields);

		foreach (IValidationRuleField field in Fields)
		{
			xnSubFields.AppendChild((field as ValidationRuleLookupField).SaveToXml(xml));
		}
		return xnRoot;
	}
	/// <summary>
	/// DatabaseId goes through its setter, so an empty id in the XML keeps the current one. Fields
	/// is rebuilt from Fields/Field nodes in document order.
	/// </summary>
	public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
	{
		base.LoadFromXml(xnMain, optional);

		DatabaseId = SettingsLoader.LoadGuid(xnMain, "DatabaseId", optional);

		DynamicDatabaseFieldName = SettingsLoader.LoadString(xnMain, "DynamicDatabaseFieldName", optional);
		MultiRecordHandling = (MultiRecordHandling)SettingsLoader.LoadInteger(xnMain, "MultiRecordHandling", optional);

		IsShowDialogOnInvalid = SettingsLoader.LoadBoolean(xnMain, "IsShowDialogOnInvalid", optional);
		IsRequireWildcard = SettingsLoader.LoadBoolean(xnMain, "IsRequireWildcard", optional);
		DialogCaption = SettingsLoader.LoadString(xnMain, "DialogCaption", optional);

		XmlNodeList xnlFields = xnMain.SelectNodes("Fields/Field");

		// Clearing first keeps a repeated load from appending duplicate fields.
		Fields.Clear();

		foreach (XmlNode xnField in xnlFields)
		{
			ValidationRuleLookupField field = new ValidationRuleLookupField();
			Fields.Add(field.LoadFromXml(xnField, optional));
		}
		return this;
	}

	/// <summary>
	/// Reports rule fields that no longer match a selected column, then reorders Fields to the
	/// column order. If a selected column has no rule field, First throws, and the catch reports it
	/// as an error loading the database preview. On success, the new Fields order is a side effect
	/// of validating.
	/// </summary>
	public override List<ValidateResult> Validate()
	{
		List<ValidateResult> ret = new();

		if (Database == null)
		{
			ret.Add(new ValidateResult("Database validation rule has no database set"));
		}
		else
		{
			try
			{
				//check if all fields still exist
				foreach (IValidationRuleField field in Fields)
				{
					if (!Database.SelectedColumns.Any(p => p.Equals(field.Name, StringComparison.InvariantCultureIgnoreCase)))
					{
						ret.Add(new ValidateResult("Field '" + field.Name + "' has no corresponding field in the database"));
					}
				}

				//reorder fields to database order
				List<IValidationRuleField> listFields = new List<IValidationRuleField>();
				foreach (string col in Database.SelectedColumns)
				{
					listFields.Add(this.Fields.First(p => p.Name.Equals(col, StringComparison.InvariantCultureIgnoreCase)));
				}
				this.Fields = listFields;
			}
			catch (Exception ex)
			{
				ret.Add(new ValidateResult("Error loading database preview: " + ex.Message));
			}
		}
		return ret;
	}

	/// <summary>
	/// Removes the loaded rows from the database object and adds it to StoredComponents once. From
	/// then on the Database getter returns this stored instance.
	/// </summary>
	public override void StoreItems()
	{
		if (this.Database != null)
		{
			this.Database.DataList = null;
			
			if (!this.StoredComponents.Contains(this.Database))
			{
				this.StoredComponents.Add(this.Database);
			}
		}
	}
	/// <summary>
	/// The database id is the only component id this rule refers to.
	/// </summary>
	public override bool HasComponentId(Guid id)
	{
		return this.DatabaseId.Equals(id);
	}
	/// <summary>
	/// Goes through the DatabaseId setter, so a newId of Guid.Empty leaves the old id in place.
	/// </summary>
	public override void ReplaceComponentId(Guid oldId, Guid newId)
	{
		if (this.DatabaseId.Equals(oldId))
		{
			this.DatabaseId = newId;
		}
	}
}
