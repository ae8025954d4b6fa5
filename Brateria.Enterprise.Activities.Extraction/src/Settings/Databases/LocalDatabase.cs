/*
 * Treats a delimited text file as a lookup database: the first line names the columns, and each
 * later line is one record split on Delimiter. LoadDatabasePreview reads up to 20 lines and fills
 * DataListPreviewCaptions. LoadDataList and LoadDataListLocator use those captions to find the
 * record id column, so the preview must have run first when RecordIdColumn is set.
 * LoadDataListLocator builds row arrays with normalized search text for locators, LoadDataList
 * builds LocalDbData records, and GetRecordsByQuery streams the file against wildcard filters.
 * SelectedColumns and FieldSettings are read as parallel lists by position; LoadFromXml sorts the
 * columns, and Validate realigns FieldSettings to that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.CsvParser;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
	[Serializable]
    public class LocalDatabase : BaseDatabase, IDatabaseLocal
    {
        #region IDatabase Members

        public override DatabaseTypes DatabaseType => DatabaseTypes.LocalDatabase;

        /// <summary>
        /// Returns false for the base class's encryption setting. Here ConnectionString holds the
        /// file path, which every loader resolves through ProjectsCollection.ParseRelativePath.
        /// </summary>
        protected override bool EncryptConnectionString => false;

        /// <summary>
        /// The constructor sets this to ";". LoadDataList, LoadDataListLocator and
        /// LoadDatabasePreview split on the whole string, while GetRecordsByQuery passes only its
        /// first character to CsvReader.
        /// </summary>
        public string Delimiter { get; set; }

        /// <summary>
        /// Only stored and restored through SaveToXml and LoadFromXml in this class.
        /// </summary>
        public string WordSepChars { get; set; }

        /// <summary>
        /// Read by index, with FieldSettings[i] taken as the options for SelectedColumns[i] in
        /// SearchValuesList and GenerateSearchValue.
        /// </summary>
        public List<ILocalDatabaseField> FieldSettings { get; set; }

        /// <summary>
        /// One array per data line. Slot 0 is the row position as text, slot 1 the record id, and
        /// slots 2 onward the selected column values in SelectedColumns order, each possibly
        /// carrying a "~normalized" suffix.
        /// </summary>
        public string[][] DataListLocator { get; set; } //warning - not serialized!

        public int[] DataListSearchValueIndexes { get; set; } //warning - not serialized!

        /// <summary>
        /// When running in the designer, a non-null value replaces the registered locators as the
        /// only source for SearchValuesList.
        /// </summary>
        public ILocator DesignerLocatorTemp { get; set; }

		/// <summary>
		/// Cache for SearchValuesList. Null means it is rebuilt on the next read, and
		/// LoadDataListLocator resets it on every reload.
		/// </summary>
		private bool[] _searchValuesList; //warning - not serialized!

		/// <summary>
		/// Holds one flag per selected column, telling GenerateSearchValue whether to append a
		/// normalized search form. Reading it while the cache is null builds it from the current
		/// locators.
		/// </summary>
		public bool[] SearchValuesList
		{
			get
			{
				if (_searchValuesList == null)
				{
					_searchValuesList = new bool[SelectedColumns.Count];

					IEnumerable<ILocator> locators = null;

                    // when executing interactively with a designer locator, use only that locator
					if (Brateria.Enterprise.Common.Global.ExecutingAssembly != ExecutingAssembly.Designer || DesignerLocatorTemp == null)
					{
						// A handler on the static GetDatabaseLocators event takes priority over
						// the global locator collection filtered by this database's Id.
						if (GetDatabaseLocators != null)
						{
							locators = GetDatabaseLocators(Id);
						}
						else
						{
							locators = Extraction.Settings.LocatorsCollection.DatabaseLocators.Where(p => p.HasComponentId(Id));
						}
					}
					else
					{
						locators = new List<ILocator> { DesignerLocatorTemp };
					}

                    for (int i = 0; i < SelectedColumns.Count; i++)
					{
						// A column is flagged only if its field has at least one normalization
						// option and some locator uses a field of the same name, compared
						// case-insensitively, as a search field. For example, a column with
						// IsIgnoreCase set but no locator searching on it stays false.
						if (!string.IsNullOrEmpty(FieldSettings[i].IgnoreChars) || FieldSettings[i].IsFuzzySearch || FieldSettings[i].IsIgnoreCase || FieldSettings[i].IsIgnoreSpaces || FieldSettings[i].Substitutions.Any())
						{
							_searchValuesList[i] = locators.Any(p => (p as DatabaseLocator).Fields.Any(q => ((ILocatorField)q).Name.Equals(SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase) && q.IsSearch));
						}
					}
				}

				return _searchValuesList;
			}
			set
			{
				_searchValuesList = value;
			}
		}
		#endregion

		/// <summary>
		/// Static hook shared by every instance; when it has a handler, its result for this
		/// database's Id becomes the locator list.
		/// </summary>
		public static event Func<Guid, List<ILocator>> GetDatabaseLocators;

        public LocalDatabase()
        {
            // With these defaults, the index loops over SelectedColumns run zero times on a fresh
            // instance.
            Delimiter = ";";
            SelectedColumns = new List<string>();
            FieldSettings = new List<ILocalDatabaseField>();
        }

        /// <summary>
        /// Load time for DataListLocator, kept apart from _dataListLoadedDateTime so that each
        /// cache is judged on its own.
        /// </summary>
        private DateTime LastLoadedDateTime { get; set; }

        [NonSerialized]
        private DateTime _dataListLoadedDateTime;

        /// <summary>
        /// Fills DataListLocator from the whole file, or returns early when the cached rows are
        /// still current.
        /// </summary>
        public void LoadDataListLocator()
        {
            var connString = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            FileInfo fi = new FileInfo(connString);

            if (DataListLocator != null)
            {
                // Skips the reload only if the file was last written more than a minute ago and
                // before the previous load. Example: written at minute 0, loaded at minute 5,
                // called at minute 6 keeps the cache; a write at minute 5.5 forces a reload,
                // because it is both recent and later than the load.
                if (fi.LastWriteTime.AddMinutes(1) < DateTime.Now && fi.LastWriteTime < LastLoadedDateTime)
                {
                    return;
                }
            }

            // Clearing the cache makes the SearchValuesList read further down recompute the flags
            // for the current columns and locators.
            _searchValuesList = null;
            LastLoadedDateTime = DateTime.Now;

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            List<string> strArr = new List<string>();
			// Makes up to 5 read attempts in all, one second apart, and retries only for the one
			// HResult checked below. Any other error, or a fifth failure, is rethrown to the
			// caller.
			int maxRetries = 5;

			int currentRetry = 0;
			for (;;)
			{
				try
				{
					{
						// The file is opened with FileShare.ReadWrite, so another process may hold
						// it open for writing during the read.
						strArr.AddRange(EncodingTextFileHelper.ReadLinesStreaming(connString, fileShare: FileShare.ReadWrite, true));
                    }

					break;
				}
				catch (Exception ex)
				{
					if (ex.HResult == -2147024864)
					{
						currentRetry++;

						// Check if we should continue retrying
						if (currentRetry < maxRetries)
						{
							System.Threading.Thread.Sleep(1000);
							continue;
						}
						else
						{
							// Max retries reached
							throw;
						}
					}
					else
					{
						throw;
					}
				}
			}

			Console.WriteLine($"Elapsed on 1: {sw.ElapsedMilliseconds}");
            if (strArr.Any())
            {
                var maxLen = 0;
                List<int> columnIndexes = new List<int>();
                string[] delimiter = new string[] { Delimiter };
                // Quotes are stripped from the header only. Each selected column must match a
                // header name case-insensitively, or the load throws. maxLen keeps the header
                // field count that data lines must equal.
                string[] strArr2 = strArr[0].Replace("\"", "").Split(delimiter, StringSplitOptions.None);
                for (int i = 0; i < SelectedColumns.Count; i++)
                {
                    var h = strArr2.ToList();
                    int idx = h.FindIndex(p => p.Equals(SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase));
                    if (idx >= 0)
                    {
                        columnIndexes.Add(idx);
                    }
                    else
                    {
                        throw new Exception("Selected column '" + SelectedColumns[i] + "' does not exist");
                    }
                    maxLen = strArr2.Length;
                }

                // initialize
                DataListLocator = new string[strArr.Count - 1][]; // idx, recordId
				for (var i = 0; i < DataListLocator.Length; i++)
				{
					DataListLocator[i] = new string[SelectedColumns.Count + 2]; // idx, recordId
				}

				for (int i = 0; i < strArr.Count - 1; i++)
                {
                    string full = strArr[i + 1];
                    string[] strArr3 = full.Split(delimiter, StringSplitOptions.None);
                    if (maxLen == strArr3.Length)
                    {
                        int index = 2;
                        foreach (int n in columnIndexes)
                        {
                            // Values are copied in SelectedColumns order, starting at slot 2.
                            DataListLocator[i][index++] = strArr3[n];
                        }

                        if (!string.IsNullOrWhiteSpace(RecordIdColumn))
                        {
                            // The record id column is looked up in DataListPreviewCaptions, the
                            // de-quoted header from LoadDatabasePreview, so its position must
                            // match this file's header. If the caption is absent, slot 1 stays
                            // null.
                            var idIndex = DataListPreviewCaptions.FindIndex(p=>p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase));
                            if (idIndex > -1)
                            {
                                DataListLocator[i][1] = strArr3[idIndex];
                            }
                        }

                        // Slot 0 is the zero-based data row, so the first line after the header
                        // gets "0".
                        DataListLocator[i][0] = i.ToString();
                    }
                }
            }
            else
            {
                DataListLocator = new string[0][];
            }

            // The flags are read once before the parallel loop, so the lazy build is not started
            // from several threads.
            var searchValues = SearchValuesList;

            // Each record is its own array, and GenerateSearchValue writes only into the one it is
            // given.
            Parallel.ForEach(DataListLocator, rec =>
            {
                GenerateSearchValue(rec, searchValues);
            });

            strArr.Clear();
            strArr = null;
            GC.Collect();
            GC.Collect();
            Console.WriteLine($"Elapsed on 2: {sw.ElapsedMilliseconds}");
        }

        /// <summary>
        /// Rewrites value slots in place: quotes are removed, and each flagged column becomes
        /// "original~normalized". Normalization trims the value, then applies lower case, space
        /// removal, substitutions, ignored characters and fuzzy substitution, in that order.
        /// Example: "Main St." with IsIgnoreCase, IsIgnoreSpaces and IgnoreChars "." becomes "Main
        /// St.~mainst". Any exception silently ends work on this record, leaving earlier slots
        /// rewritten and later ones untouched.
        /// </summary>
        private void GenerateSearchValue(string[] rec, bool[] searchValues)
        {
            try
            {
                for (int j = 2; j < rec.Length; j++)
                {
                    if (!string.IsNullOrWhiteSpace(rec[j]))
                    {
                        rec[j] = rec[j].Replace("\"", "");

                        // j - 2 maps the slot back to the SelectedColumns position that
                        // searchValues and FieldSettings share.
                        if (searchValues[j - 2])
                        {
                            string str = rec[j].Trim();
                            if (FieldSettings[j - 2].IsIgnoreCase)
                            {
                                str = str.ToLower();
                            }
                            if (FieldSettings[j - 2].IsIgnoreSpaces)
                            {
                                str = str.Replace(" ", "");
                            }
                            foreach (var kv in FieldSettings[j - 2].Substitutions)
                            {
                                // With IsIgnoreCase the text is already lower case, so both sides
                                // of each substitution are lowered to match it.
                                if (FieldSettings[j - 2].IsIgnoreCase)
                                {
                                    str = str.Replace(kv.Key.ToLower(), kv.Value.ToLower());
                                }
                                else
                                {
                                    str = str.Replace(kv.Key, kv.Value);
                                }
                            }

                            var ignoreChars = FieldSettings[j - 2].IgnoreChars;
                            // Each ignored character is removed, and it is lowered first when the
                            // text was lowered.
                            for (int i = 0; i < ignoreChars.Length; i++)
                            {
                                var ch = ignoreChars[i];
                                str = str.Replace(FieldSettings[j - 2].IsIgnoreCase ? ch.ToString().ToLower() : ch.ToString(), "");
                            }

                            if (FieldSettings[j - 2].IsFuzzySearch)
                            {
                                str = StringHelper.SubstituteChars(str, FieldSettings[j - 2].IsFuzzySearch);
                            }
                            rec[j] = rec[j]?.Trim() + "~" + str?.Trim();
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Fills DataList with one LocalDbData per well-formed data line, using the same freshness
        /// rule against its own timestamp.
        /// </summary>
        public override void LoadDataList()
        {
            var connString = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            FileInfo fi = new FileInfo(connString);
            
            if (DataList != null)
            {
                // Uses the same freshness rule as LoadDataListLocator, with its own load time.
                if (fi.LastWriteTime.AddMinutes(1) < DateTime.Now && fi.LastWriteTime < _dataListLoadedDateTime)
                {
                    return;
                }
            }

            _dataListLoadedDateTime = DateTime.Now;
            // The list is replaced before reading, so an empty file leaves DataList as an empty
            // list rather than null.
            DataList = new List<LocalDbData>();

            List<string> l = new List<string>();
            //Load data
            int maxRetries = 5;

            int currentRetry = 0;
            for (; ; )
            {
                try
                {
                    {
                        l.AddRange(EncodingTextFileHelper.ReadLinesStreaming(connString, fileShare: FileShare.ReadWrite, true));
                    }

                    break;
                }
                catch (Exception ex)
                {
                    if (ex.HResult == -2147024864)
                    {
                        currentRetry++;

                        // Check if we should continue retrying
                        if (currentRetry < maxRetries)
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                        else
                        {
                            // Max retries reached
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            if (!l.Any())
            {
                return;
            }

            int maxLen = 0;
            List<int> colIndexes = new List<int>();
            string[] str = new string[] { Delimiter };
            for (int j = 0; j < l.Count; j++)
            {
                string full = l[j];
                string[] strArr = full.Split(str, StringSplitOptions.None);
                // The header line, not de-quoted here, decides which positions are kept. A
                // position is kept when any selected column equals its name case-insensitively, so
                // Fields follow header order rather than SelectedColumns order, and a selected
                // column missing from the header adds nothing.
                if (j == 0)
                {
                    var strList = strArr.ToList();
                    int k = 0;
                    foreach (var column in strList)
                    {
                        if (!string.IsNullOrEmpty(SelectedColumns.Find(p => p.Equals(column, StringComparison.InvariantCultureIgnoreCase))))
                        {
                            colIndexes.Add(k);
                        }
                        k++;
                    }
                    maxLen = strArr.Length;
                }
                else
                {
                    // Lines whose field count differs from the header are skipped.
                    if (maxLen == strArr.Length)
                    {
                        var localDbData = new LocalDbData();

                        if (!string.IsNullOrWhiteSpace(RecordIdColumn))
                        {
                            var idIndex = DataListPreviewCaptions.FindIndex(p => p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase));
                            if (idIndex > -1)
                            {
                                localDbData.RecordId = strArr[idIndex];
                            }
                        }

                        localDbData.Index = j;
                        DataList.Add(localDbData);

                        foreach (var k in colIndexes)
                        {
                            LocalDbField localDbField = new LocalDbField(strArr[k]);
                            localDbData.Fields.Add(localDbField);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops both caches, so the next LoadDataList or LoadDataListLocator call reloads from the
        /// file whatever the timestamps say.
        /// </summary>
        public override void UnloadDatabase()
        {
            if (DataListLocator != null)
            {
                DataListLocator = null;
            }

            DataList?.Clear();
            DataList = null;
            GC.Collect();
            GC.Collect();
        }

        /// <summary>
        /// Reads at most 20 lines (the header plus up to 19 rows) into a DataTable, and replaces
        /// DataListPreviewCaptions with the de-quoted header names. Returns null without touching
        /// the captions when ConnectionString is blank.
        /// </summary>
        public override DataTable LoadDatabasePreview(CancellationToken? ct = null)
        {
            if (string.IsNullOrWhiteSpace(ConnectionString)) return null;

            var connString = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            DataTable ds = new DataTable();

			List<string> l = new List<string>();

            // Same five-attempt retry loop as LoadDataListLocator, here around a read capped at 20
            // lines.
            int maxRetries = 5;

            int currentRetry = 0;
            for (; ; )
            {
                try
                {
                    l.AddRange(EncodingTextFileHelper.ReadLinesLimited(connString, 20, fileShare: FileShare.ReadWrite, true));

                    break;
                }
                catch (Exception ex)
                {
                    if (ex.HResult == -2147024864)
                    {
                        currentRetry++;

                        // Check if we should continue retrying
                        if (currentRetry < maxRetries)
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                        else
                        {
                            // Max retries reached
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            DataListPreviewCaptions = new List<string>();
            int maxLen = 0;
            
            if (l.Any())
            {
                string[] str = new string[] { Delimiter };
                for (int j = 0; j < Math.Min(20, l.Count); j++)
                {
                    string full = l[j];
                    string[] strArr = full.Split(str, StringSplitOptions.None);
                    if (j == 0)
                    {
                        for (int k = 0; k < strArr.Length; k++)
                        {
                            // Column names keep any quotes, while the captions drop them for the
                            // case-insensitive lookups done elsewhere.
                            ds.Columns.Add(new DataColumn(strArr[k]));
                            DataListPreviewCaptions.Add(strArr[k].Replace("\"", ""));
                        }
                    }
                    else
                    {
                        // The first data row sets the expected field count, and any later row with
                        // a different count throws. In the message, j is the line position
                        // counting the header as 0.
                        if (maxLen == 0)
                        {
                            maxLen = strArr.Length;
                        }

                        if (maxLen != strArr.Length)
                        {
                            throw new Exception($"Invalid column count ({maxLen}) at row {j}");
                        }

                        var dr = ds.NewRow();
                        for (int k = 0; k < strArr.Length; k++)
                        {
                            dr[k] = strArr[k];
                        }
                        ds.Rows.Add(dr);
                    }
                }
            }

            return ds;
        }

        /// <summary>
        /// Writes the base settings plus the delimiter, separator characters and columns.
        /// SelectedColumns is joined with ";" whatever Delimiter is, and only field settings whose
        /// Name matches a selected column are written. DataListLocator, DataListSearchValueIndexes
        /// and the search flags are not saved.
        /// </summary>
        public override System.Xml.XmlElement SaveToXml(System.Xml.XmlDocument xml)
        {
            System.Xml.XmlElement xnMain = base.SaveToXml(xml);

            System.Xml.XmlElement xeNew = xml.CreateElement("Delimiter");
            xeNew.InnerText = Delimiter;
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("WordSepChars");
            xeNew.InnerText = WordSepChars;
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("SelectedColumns");
            xeNew.InnerText = string.Join(";", SelectedColumns);
            xnMain.AppendChild(xeNew);

            xeNew = xml.CreateElement("FieldSettings");
            foreach (var pack in FieldSettings.Where(p => SelectedColumns.Any(q => q.Equals(p.Name, StringComparison.InvariantCultureIgnoreCase))))
            {
                xeNew.AppendChild(pack.SaveToXml(xml));
            }
            xnMain.AppendChild(xeNew);

            return xnMain;
        }

        /// <summary>
        /// Restores what SaveToXml writes. Columns are split on ";" with empty entries dropped and
        /// then sorted, while field settings keep their XML order; Validate later rebuilds
        /// FieldSettings in the sorted column order.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);

            Delimiter = SettingsLoader.LoadString(xnMain, "Delimiter", optional);
            WordSepChars = SettingsLoader.LoadString(xnMain, "WordSepChars", optional);

            // Load Selected Columns
            SelectedColumns = SettingsLoader.LoadString(xnMain, "SelectedColumns", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            SelectedColumns.Sort();

            // Load FieldSettings settings
            FieldSettings = new List<ILocalDatabaseField>();
            XmlNodeList xnl = xnMain.SelectNodes("FieldSettings/LocalDatabaseField");
            foreach (XmlNode xn in xnl)
            {
                FieldSettings.Add(new LocalDatabaseField().LoadFromXml(xn, optional));
            }

            return this;
        }

        /// <summary>
        /// Collects problems instead of throwing: a missing path is reported, and any exception
        /// from the preview becomes one result carrying its message. It also changes state,
        /// replacing DataListPreviewCaptions and reordering FieldSettings.
        /// </summary>
        public override List<ValidateResult> Validate(CancellationToken ct)
        {
            var list = base.Validate(ct);
            SelectedColumns.Sort();
            var connString = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            // This adds a result but does not stop the preview attempt below.
            if (string.IsNullOrWhiteSpace(connString) || !File.Exists(connString))
            {
                list.Add(new ValidateResult("Local database file path not set"));
            }

            try
            {
                LoadDatabasePreview(ct);

                // Validate selected columns
                foreach (var selCol in SelectedColumns)
                {
                    if (!DataListPreviewCaptions.Any(p => p.Equals(selCol, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        list.Add(new ValidateResult("Selected column '" + selCol + "' does not exist in the database"));
                    }
                }

                // Validate field settings
                SelectedColumns.Sort();
                // FieldSettings is rebuilt to follow the sorted SelectedColumns. Entries for
                // unselected columns are dropped, and a selected column without settings gets no
                // entry.
                List<ILocalDatabaseField> modFieldSettings = new List<ILocalDatabaseField>();
                foreach (var selCol in SelectedColumns)
                {
                    ILocalDatabaseField f = FieldSettings.FirstOrDefault(p => p.Name.Equals(selCol, StringComparison.InvariantCultureIgnoreCase));
                    if (f != null)
                    {
                        modFieldSettings.Add(f);
                    }
                }
                FieldSettings = modFieldSettings;

                foreach (ILocalDatabaseField settings in FieldSettings)
                {
                    // Adds each field's own checks, such as empty substitution keys.
                    list.AddRange(((IValidate)settings).Validate(null));
                }
            }
            catch (Exception ex)
            {
                list.Add(new ValidateResult($"Error loading database preview: {ex.Message}"));
            }

            return list;
        }

        /// <summary>
        /// Streams the whole file and returns the records whose columns match every non-blank
        /// search value as a wildcard pattern. Each result holds one LocalDbField per selected
        /// column, in SelectedColumns order. Header names are resolved first, so an unknown search
        /// or selected column throws before any row is read.
        /// </summary>
        public List<LocalDbData> GetRecordsByQuery(Dictionary<string, string> searches)
        {
            List<LocalDbData> localDbDatas = new List<LocalDbData>();
            var connString = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
            using (CsvReader csv = new CsvReader(EncodingTextFileHelper.CreateStreamReader(connString), true, Delimiter.ToCharArray()[0]))
            {
                // Malformed lines are skipped rather than ending the read.
                csv.DefaultParseErrorAction = ParseErrorAction.AdvanceToNextLine;
                var csvFieldHeaders = csv.GetFieldHeaders().ToList();
                
                List<int> columnIndexes = new List<int>();
                List<int> selColIndexes = new List<int>();

                // The record id header is matched case-insensitively, like the other lookups.
                var idCol = csvFieldHeaders.FindIndex(p=>p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase));

                for (int i = 0; i < searches.Count; i++)
                {
                    // The caller's dictionary is changed in place: "%" becomes "*", so "Ber%" is
                    // matched as "Ber*". columnIndexes[i] pairs with the i-th dictionary entry by
                    // position.
                    searches[searches.ElementAt(i).Key] = searches.ElementAt(i).Value.Replace("%", "*");

                    var columnIndex = csvFieldHeaders.FindIndex(p => p.Equals(searches.ElementAt(i).Key, StringComparison.InvariantCultureIgnoreCase));
                    if (columnIndex < 0)
                    {
                        throw new Exception("Invalid column name: " + searches.ElementAt(i).Key);
                    }
                    else
                    {
                        columnIndexes.Add(columnIndex);
                    }
                }

                for (int i = 0; i < SelectedColumns.Count; i++)
                {
                    var columnIndex = csvFieldHeaders.FindIndex(p => p.Equals(SelectedColumns[i], StringComparison.InvariantCultureIgnoreCase));
                    if (columnIndex < 0)
                    {
                        throw new Exception("Invalid column name: " + SelectedColumns[i]);
                    }
                    else
                    {
                        selColIndexes.Add(columnIndex);
                    }
                }

                while (csv.ReadNextRecord())
                {
                    bool hasMatched = true;
                    for (int i = 0; i < columnIndexes.Count; i++)
                    {
                        // Blank search values do not filter, and the first failing column rejects
                        // the row.
                        if (!string.IsNullOrWhiteSpace(searches.ElementAt(i).Value))
                        {
                            if (!WildcardMatch.EqualsWildcard(csv[columnIndexes[i]], searches.ElementAt(i).Value, true))
                            {
                                hasMatched = false;
                                break;
                            }
                        }
                    }

                    if (hasMatched)
                    {
                        // RecordId is null when no record id column is configured.
                        var localDbData = new LocalDbData { RecordId = string.IsNullOrWhiteSpace(RecordIdColumn) ? null : csv[idCol] };
                        for (int i = 0; i < selColIndexes.Count; i++)
                        {
                            localDbData.Fields.Add(new LocalDbField(csv[selColIndexes[i]]));
                        }
                        localDbDatas.Add(localDbData);
                    }
                }
            }
            return localDbDatas;
        }

        /// <summary>
        /// Migrates the full path, then migrates its directory part as a directory and recombines
        /// it with the file name. A null ConnectionString is left as is.
        /// </summary>
        public override void Migrate(ConfigMigration migration)
        {
            if (ConnectionString != null)
            {
                ConnectionString = migration.Migrate(ConnectionString);
                ConnectionString = Path.Combine(migration.Migrate(Path.GetDirectoryName(ConnectionString), Brateria.Enterprise.Common.Interfaces.MigrationProperties.Directory), Path.GetFileName(ConnectionString));
            }
        }
    }
}
