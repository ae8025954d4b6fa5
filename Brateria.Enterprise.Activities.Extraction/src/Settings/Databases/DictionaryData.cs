using System;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Databases
{
	/// <summary>
	/// One dictionary entry: the key as read from the file, the normalised key that is searched
	/// (set by the dictionary after loading) and, for replace dictionaries, the replacement.
	/// </summary>
	[Serializable]
	public class DictionaryData
	{
		public string Key { get; set; }
		public string KeySearch { get; set; }
		public string ReplaceValue { get; set; }

		public DictionaryData(string key)
		{
			Key = key;
			KeySearch = key;
		}

		public DictionaryData(string key, string replaceValue) : this(key)
		{
			ReplaceValue = replaceValue;
		}
	}
}
