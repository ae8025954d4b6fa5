/*
 * Describes a dictionary dataset backed by a text file whose path is the connection string,
 * resolved against the project. LoadDataList reads the file into DictionaryDataList, as one key
 * per line or as key;value pairs when IsReplaceValues is set. Each key is normalized through
 * GenerateSearchValue. The loaded list is cached and reread only when the file or its path
 * changes. UnloadDatabase drops the list so the next load reads the file again. Settings
 * round-trip through XML, while the loaded list is excluded from JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;

using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
	[Serializable]
	public class Dictionary : BaseDataset, IDatabaseDictionary
	{
		[JsonIgnore]
		public List<DictionaryData> DictionaryDataList { get; set; }

		/// <summary>
		/// Denotates which algorithm <see cref="Brateria.Enterprise.Activities.Extraction.Actions.Database"/> will use for performing lookups
		/// </summary>
		public enum DictionaryTypes 
		{
			Fixed,
			Regex
		}

		public override DatabaseTypes DatabaseType
		{
			get
			{
				return DatabaseTypes.Dictionary;
			}
		}
		/// <summary>
		/// Returns false for this type, whose connection string holds the dictionary file path.
		/// </summary>
		protected override bool EncryptConnectionString
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Time and path of the last read, which LoadDataList compares with the file's write time
		/// to decide whether to reread.
		/// </summary>
		private DateTime LastLoadedDateTime { get; set; }

		private string LastLoadedConnectionString { get; set; }

		/// <summary>
		/// Whether the searched column will have its content replaced according to the dictionary
		/// </summary>
		public bool IsReplaceValues { get; set; }
		/// <summary>
		/// Indicates if string similarities will be taken into account when performing searches
		/// </summary>
		/// <example>
		/// When true 'theproperaddress' would have a result similarity of 0.94 but 'theproperaddres' would have one of 0.88, using the default 0.5 threshold the search wouldn't consider the latter
		/// </example>
		public bool IsFuzzySearch { get; set; }

		public DictionaryTypes DictionaryType { get; set; }

		public override void LoadDataList()
		{
			string connectionString = ConnectionString;
			var filePath = ProjectsCollection.ParseRelativePath(connectionString, ProjectId);

			FileInfo fi = new FileInfo(filePath);

			// The cached list is kept only when all of these hold: a list exists, the file was
			// last written over a minute ago and before the last load, and the path is unchanged.
			// A file written within the last minute is always reread.
			if (((DictionaryDataList != null)) 
				&& (fi.LastWriteTime.AddMinutes(1) < DateTime.Now) 
				&& (fi.LastWriteTime < LastLoadedDateTime)
				&& (connectionString.Equals(LastLoadedConnectionString)))
				return;

			// State is recorded and the list cleared before reading, so a read that throws leaves
			// DictionaryDataList null and the next call reads again.
			LastLoadedDateTime = DateTime.Now;
			LastLoadedConnectionString = connectionString;
			DictionaryDataList = null;
			string[] lines = null;
			
			// Up to five attempts one second apart, retrying only for the sharing error below; any
			// other error, or that error on the fifth try, propagates.
			for (int i = 0; i < 5; i++)
			{
				try
				{
					lines = EncodingTextFileHelper.ReadAllLines(filePath);
				}
				catch (Exception e)
				{
					if (e.HResult != unchecked((int)0x80070020)) // used by another process
						throw;
					
					else if (i + 1 < 5)
						Thread.Sleep(1000);
					else
						throw;
					continue;
				}
				break;
			}
			DictionaryDataList = new List<DictionaryData>();
			
			if (IsReplaceValues)
			{
				string[] separator = new[] { ";" };
				foreach (var line in lines.Where(p => !string.IsNullOrWhiteSpace(p)))
				{
					// Empty parts are dropped, so ";xyz" gives one part and is skipped, while
					// "a;;b" yields key "a" and value "b"; parts after the second are ignored.
					string[] contentArray = line.Split(separator, StringSplitOptions.RemoveEmptyEntries);
					if (contentArray.Length < 2)
						continue;
					var d = new DictionaryData(contentArray[0], contentArray[1]);
					DictionaryDataList.Add(d);
					GenerateSearchValue(d);
				}
			}
			else
			{
				foreach (var line in lines.Where(p => !string.IsNullOrWhiteSpace(p)))
				{
					// Without replacement each non-blank line becomes a whole key.
					var d = new DictionaryData(line);
					DictionaryDataList.Add(d);
					GenerateSearchValue(d);
				}
			}
		}

		public override void UnloadDatabase()
		{
			DictionaryDataList?.Clear();
			DictionaryDataList = null;
		}

		/// <summary>
		/// Trims, lowercases, drops spaces, removes ignored characters as given, then applies fuzzy
		/// substitution; a null ignore list is skipped.
		/// </summary>
		private void GenerateSearchValue(DictionaryData data)
		{
			data.KeySearch = data.KeySearch.Trim();

			if (IsIgnoreCase)
				data.KeySearch = data.KeySearch.ToLower();

			if (IsIgnoreSpaces)
				data.KeySearch = data.KeySearch.Replace(" ", "");

			if (IgnoreChars != null)
			{
				foreach (var ignoreChar in IgnoreChars)
					data.KeySearch = data.KeySearch.Replace(ignoreChar.ToString(), "");
			}

			if (IsFuzzySearch)
				data.KeySearch = StringHelper.SubstituteChars(data.KeySearch, IsFuzzySearch);
		}

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xeMain = base.SaveToXml(xml);

			XmlElement xe = xml.CreateElement("IsReplaceValues");
			xe.InnerText = IsReplaceValues.ToString();
			xeMain.AppendChild(xe);

			xe = xml.CreateElement("IsFuzzySearch");
			xe.InnerText = IsFuzzySearch.ToString();
			xeMain.AppendChild(xe);

			xe = xml.CreateElement("DictionaryType");
			// Stored as the enum's integer value, which LoadFromXml casts back.
			xe.InnerText = ((int)DictionaryType).ToString();
			xeMain.AppendChild(xe);
			return xeMain;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);
			IsReplaceValues = SettingsLoader.LoadBoolean(xnMain, "IsReplaceValues", optional);
			IsFuzzySearch = SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
			DictionaryType = (DictionaryTypes)SettingsLoader.LoadInteger(xnMain, "DictionaryType", optional);
			return this;
		}

		public override List<ValidateResult> Validate(CancellationToken ct)
		{
			var result = base.Validate(ct);
			var filePath = ProjectsCollection.ParseRelativePath(ConnectionString, ProjectId);
			if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
				result.Add(new ValidateResult("Dictionary '" + Name + "' file path not set or cannot be accessed : " + filePath));
			return result;
		}

		/// <summary>
		/// Ensures the dictionary path is accurate
		/// </summary>
		/// <param name="migration">Migration struct declaring what migration to take</param>
		public override void Migrate(ConfigMigration migration)
		{
			// The customized migration applies to the whole path and the relative-path migration
			// only to its directory, with the file name appended unchanged; a null path is left
			// alone.
			if (ConnectionString != null)
			{
				ConnectionString = migration.Migrate(ConnectionString, MigrationProperties.Customized);
				ConnectionString = Path.Combine(migration.Migrate(Path.GetDirectoryName(ConnectionString),
					MigrationProperties.RelativePath), Path.GetFileName(ConnectionString));
			}
		}
	}
}
