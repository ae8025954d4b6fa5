/*
 * Shared settings for local databases searched by column. They hold the selected columns, the
 * column that identifies records, and the loaded rows and preview rows with their captions.
 * SelectedColumns drives both RecordIdColumnIndex and Validate. GenerateSelectedColumns rebuilds
 * SelectedColumns from the preview captions, so it belongs after those captions are set. The
 * fuzzy-search flag and record id column are written to XML after the base dataset settings and
 * read back under the same element names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
	[Serializable]
	public abstract class BaseDatabase : BaseDataset, IDatabaseLocal
	{
		public abstract DataTable LoadDatabasePreview(
			System.Threading.CancellationToken? ct = default);

		/// <summary>
		/// Indicates if string similarities will be taken into account when performing searches
		/// </summary>
		/// <example>
		/// When true 'theproperaddress' would have a result similarity of 0.94 but 'theproperaddres' would have one of 0.88, using the default 0.5 threshold the search wouldn't consider the latter
		/// </example>
		public bool IsFuzzySearch { get; set; }

		/// <summary>
		/// Position of RecordIdColumn within SelectedColumns, matched ignoring case, or -1 when
		/// absent; selected ["Name","ID"] with RecordIdColumn "id" gives 1.
		/// </summary>
		public int RecordIdColumnIndex
		{
			get
			{
				return SelectedColumns.FindIndex(delegate(string p)
				{
					return p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase);
				});
			}
		}

		public string RecordIdColumn { get; set; }

		public List<string> SelectedColumns { get; set; }

		/// <summary>
		/// Excluded from binary serialization, so a deserialized instance starts with a null list.
		/// </summary>
		[NonSerialized]
		private List<LocalDbData> _dataList;
		public List<LocalDbData> DataList
		{
			get { return _dataList; }
			set { _dataList = value; }
		}

		/// <summary>
		/// Used to get rid of junk preview columns in case of preview columns renaming
		/// </summary>
		public List<string> DataListCaptions { get; set; }

		public List<LocalDbData> DataListPreview { get; set; }

		public List<string> DataListPreviewCaptions { get; set; }

		/// <summary>
		/// Normalizes a field's search value in a fixed order: trim, lowercase, drop spaces, remove
		/// ignored characters, then fuzzy substitution. Ignored characters are lowercased when case
		/// is ignored so they still match the already lowercased text.
		/// </summary>
		private void GenerateSearchValue(LocalDbField data)
		{
			data.SearchValue = data.SearchValue.Trim();

			if (IsIgnoreCase)
				data.SearchValue = data.SearchValue.ToLower();

			if (IsIgnoreSpaces)
				data.SearchValue = data.SearchValue.Replace(" ", "");

			foreach (var ignoreChar in IgnoreChars)
				data.SearchValue = data.SearchValue.Replace((IsIgnoreCase ? ignoreChar.ToString().ToLower() : ignoreChar.ToString()), "");

			if (IsFuzzySearch)
				data.SearchValue = StringHelper.SubstituteChars(data.SearchValue, IsFuzzySearch);
		}

		/// <summary>
		/// Rebuilds SelectedColumns in preview caption order, keeping an existing entry's spelling
		/// when it matches a caption ignoring case; selected ["ID"] with captions ["id","Name"]
		/// yields ["ID","Name"]. Without captions the selection is emptied.
		/// </summary>
		public void GenerateSelectedColumns()
		{
			if (DataListPreviewCaptions != null)
			{
				var columnNames = new List<string>();
				foreach (var column in DataListPreviewCaptions)
				{
					var foundColumn = SelectedColumns.FirstOrDefault(delegate(string p)
					{
						return p.Equals(column, StringComparison.InvariantCultureIgnoreCase);
					});
					if (foundColumn != null)
						columnNames.Add(foundColumn);
					else
						columnNames.Add(column);
				}
				SelectedColumns = columnNames;
			}
			else
			{
				SelectedColumns.Clear();
			}
		}

		public override XmlElement SaveToXml(XmlDocument xml)
		{
			XmlElement xeMain = base.SaveToXml(xml);
			XmlElement xe = xml.CreateElement("IsFuzzySearch");
			xe.InnerText = IsFuzzySearch.ToString();
			xeMain.AppendChild(xe);

			xe = xml.CreateElement("RecordIdColumn");
			xe.InnerText = RecordIdColumn;
			xeMain.AppendChild(xe);
			return xeMain;
		}

		public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
		{
			base.LoadFromXml(xnMain, optional);
			// Reads the element names SaveToXml writes, after the base settings.
			IsFuzzySearch = Common.SettingsLoader.LoadBoolean(xnMain, "IsFuzzySearch", optional);
			RecordIdColumn = Common.SettingsLoader.LoadString(xnMain, "RecordIdColumn", optional);
			return this;
		}

		public override List<ValidateResult> Validate(System.Threading.CancellationToken ct)
		{
			var result = base.Validate(ct);
			// A blank record id column passes; only a named one must appear among the selected
			// columns.
			if (!string.IsNullOrWhiteSpace(RecordIdColumn))
				if (!SelectedColumns.Any(p => p.Equals(RecordIdColumn, StringComparison.InvariantCultureIgnoreCase)))
					result.Add(new ValidateResult("Unique column "+RecordIdColumn+" does not exist in the selected columns"));
			return result;
		}
	}
}
