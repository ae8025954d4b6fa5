using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters
{
/// <summary>
/// Implements the field value format for simple processing (replace chars, remove chars, change case, etc)
/// </summary>
[System.Serializable]
public class FieldFormatterSimple : FieldFormatterBase
{
	#region Public properties
	/// <summary>
	/// Gets field formatter type for settings storage
	/// </summary>
	public override FieldFormatterTypes FieldFormatterType
	{
		get
		{
			return FieldFormatterTypes.Simple;
		}
	}

	/// <summary>
	/// The try remove chars flag for remove chars option
	/// </summary>
	public bool CheckRemoveChars { get; set; }
	/// <summary>
	/// The try remove except chars flag for remove except chars option
	/// </summary>
	public bool CheckRemoveExceptChars { get; set; }
	/// <summary>
	/// The try replace chars flag for replace chars option
	/// </summary>
	public bool CheckReplaceChars { get; set; }
	/// <summary>
	/// The remove spaces flag for remove chars option
	/// </summary>
	public bool RemoveSpaces { get; set; }
	/// <summary>
	/// The remove chars value for remove chars option 
	/// </summary>
	public string RemoveChars { get; set; }
	/// <summary>
	/// The remove except chars value for remove chars option 
	/// </summary>
	public string RemoveExceptChars { get; set; }
	/// <summary>
	/// The replace chars list value for replace chars option
	/// </summary>
	public List<string> ReplaceChars { get; set; }
	/// <summary>
	/// The output format string
	/// </summary>
	public string OutputFormat { get; set; }
	#endregion


	#region Constructor
	/// <summary>
	/// Creates new instance of <see cref="FieldFormatterSimple"/> class
	/// </summary>
	public FieldFormatterSimple()
	{
		ReplaceChars = new List<string>();
	}
	#endregion


	#region Public methods
	/// <summary>
	/// Formats field value
	/// </summary>
	/// <param name="value">field data</param>
	/// <param name="logMsg">logger action for message</param>
	/// <param name="logInfo">logger action for info</param>
	/// <param name="ct">cancellation token</param>
	/// <param name="source">data source for formatting</param>
	/// <returns>field value after formatting</returns>
	public override string FormatValue(string value, System.Action<string> logMsg, System.Action<string> logInfo, CancellationToken ct, SrcApplications source)
	{
		// Null or blank input returns "" and skips every step. The steps run in a fixed order:
		// spaces, listed chars, keep-only filter, swaps, then output pattern. Each step sees the
		// result of the earlier ones.
		if (string.IsNullOrWhiteSpace(value))
			return ""; //return "" instead of "null" (value)

		// check if remove spaces
		if (RemoveSpaces)
			value = value.Replace(" ", "");

		// check if remove chars
		if (CheckRemoveChars)
		{
			foreach (char c in RemoveChars)
				value = value.Replace(c.ToString(), "");

		}
		// check if remove except chars
		if (CheckRemoveExceptChars)
		{
			// Keeps only characters listed in RemoveExceptChars, e.g. "AB-12" with "0123456789"
			// gives "12". The result can be empty, and ParseOutput then returns "".
			StringBuilder sValue = new StringBuilder();
			foreach (char c in value)
			{
				if (RemoveExceptChars.Contains(c))
				{
					sValue.Append(c);
				}
			}
			value = sValue.ToString();

		}
		// check if replace chars
		if (CheckReplaceChars)
		{
			// Entries that are not exactly two characters are skipped. Pairs apply in list order,
			// so "ab;bc" turns every 'a' into 'c'.
			foreach (string replace in ReplaceChars.Where(p => p.Length == 2))
			{
				value = value.Replace(replace[0], replace[1]);
			}
		}

		// output format parsing (braces in the value are held as private-use chars so they are not read as format groups)
		value = ParseOutput(OutputFormat, value.Replace('{', '\uE000').Replace('}', '\uE001')).Replace('\uE000', '{').Replace('\uE001', '}');

		return value;
	}

	/// <summary>
	/// Parsing of output format
	/// </summary>
	/// <param name="pattern">parsing pattern</param>
	/// <param name="value">value to parse</param>
	/// <returns>formatted string</returns>
	private string ParseOutput(string pattern, string value)
	{
		//[{LEFT(5)}] - first 5 characters
		//[{RIGHT(3)}] - last 3 characters

		//no pattern - leave it as it is
		if (string.IsNullOrWhiteSpace(pattern)) return value;

		//no value - no substitution
		if (string.IsNullOrWhiteSpace(value)) return "";

		// Each pass resolves the first brace group and replaces every identical occurrence of it
		// in the pattern. Text outside braces is kept, so "[{LEFT(4)}]" on "21241505" gives
		// "[2124]".
		while (pattern.Contains("{")) //we have something to parse
		{
			var opnIdx = pattern.IndexOf("{");
			int clsIdx = 0;
			int opn_cntr = 1;
			int cls_cntr = 0;
			// Counts braces from the opening one, and clsIdx becomes the index of its matching
			// '}'. If nothing matches, clsIdx stays 0 and parsing throws further on.
			for (int i = opnIdx + 1; i < pattern.Length && clsIdx == 0; i++)
			{
				var c = pattern[i];
				switch (c)
				{
					case '{':
						opn_cntr++;
						break;
					case '}':
						cls_cntr++;
						if (cls_cntr == opn_cntr)
						{
							clsIdx = i;
						}
						break;
				}
			}
			var funcString = pattern.Substring(opnIdx, clsIdx + 1 - opnIdx);

			//check for inner parsing string - more then one '}' in parsing string
			if (funcString.Count(p => p == '}') > 1) //we found inner parsing string
			{
				//first parse inner string
				var opnIdxInner = funcString.IndexOf("{", 1);
				// A nested group is resolved first and its text is put into the pattern, so the
				// outer function gets a literal argument. For example, "{LEFT({RIGHT(4)},2)}" on
				// "21241505" becomes "{LEFT(1505,2)}", then "15".
				opn_cntr = 1;
				cls_cntr = 0;
				clsIdx = 0;
				for (int i = opnIdxInner + 1; i < funcString.Length && clsIdx == 0; i++)
				{
					var c = funcString[i];
					switch (c)
					{
						case '{':
							opn_cntr++;
							break;
						case '}':
							cls_cntr++;
							if (cls_cntr == opn_cntr)
							{
								clsIdx = i;
							}
							break;
					}
				}
				var funcStringInner = funcString.Substring(opnIdxInner, clsIdx + 1 - opnIdxInner);
				var innerValue = ParseOutput(funcStringInner, value);
				//replace afterwards
				pattern = pattern.Replace(funcStringInner, innerValue);
			}
			else //no inner format in format string - process the external one
			{
				// "{LEFT(5)}" becomes "LEFT(5", and the '(' is removed with the function name
				// below.
				string function = funcString.Replace(")", "").Replace("}", "").Replace("{", "");
				
				// Only the first three letters pick the function, and a shorter name makes
				// Substring throw.
				switch (function.Substring(0, 3))
				{
					case "LEF": // LEFT(0) ex. [{LEFT(4)}] => [1884]
						if (!function.Contains(","))
						{//no spaces
							// A count beyond the value length returns the whole value.
							var index = int.Parse(function.Replace("LEFT(", ""));
							if (index <= 0)
								throw new System.Exception("LEFT index must be greater than 0");

							pattern = pattern.Replace(funcString, index > value.Length ? value : value.Substring(0, index));
						}
						else //we have the padding too
						{
							// The two-argument form works on the literal first argument, not on
							// the field value, so "LEFT(ABCDEF,3)" gives "ABC".
							var arr = function.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
							var index = arr[0].Replace("LEFT(", "");
							var trim = int.Parse(arr[1].Trim());
							if (trim <= 0)
								throw new System.Exception("LEFT index must be greater than 0");

							pattern = pattern.Replace(funcString, trim > index.Length ? index : index.Substring(0, trim));
						}
						break;

					case "RIG": // RIGHT(0) ex. [{RIGHT(4)}] => [6060]
						if (!function.Contains(","))
						{//no spaces
							var index = int.Parse(function.Replace("RIGHT(", ""));
							if (index <= 0)
								throw new System.Exception("RIGHT index must be greater than 0");

							// RIGHT(3) on "21241505" gives "505".
							pattern = pattern.Replace(funcString, index > value.Length ? value : value.Substring(value.Length - index));
						}
						else //we have the padding too
						{
							var arr = function.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
							var index = arr[0].Replace("RIGHT(", "");
							var trim = int.Parse(arr[1].Trim());
							if (trim <= 0)
								throw new System.Exception("RIGHT index must be greater than 0");

							pattern = pattern.Replace(funcString, trim > index.Length ? index : index.Substring(index.Length - trim));
						}
						break;

					case "MID": // MID(0) ex. [{MID(2)}] => [2124]
						if (!function.Contains(","))
						{//no spaces
							// MID is 1-based, so MID(3) on "21241505" gives "241505". A start past
							// the end gives "".
							var startindex = int.Parse(function.Replace("MID(", "")) - 1;
							if (startindex < 0)
								throw new System.Exception("MID index must be greater than 0");

							pattern = pattern.Replace(funcString, startindex > value.Length ? "" : value.Substring(startindex));
						}
						else //we have the padding too
						{
							var arr = function.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
							var startindex = int.Parse(arr[0].Replace("MID(", "").Trim()) - 1;
							if (startindex < 0)
								throw new System.Exception("MID start index must be greater than 0");

							var length = int.Parse(arr[1].Trim());
							if (length <= 0)
								throw new System.Exception("MID length must be greater than 0");

							// MID(3,2) on "21241505" gives "24", and a length past the end returns
							// the rest.
							pattern = pattern.Replace(funcString, startindex > value.Length ? "" : length > value.Length - startindex ? value.Substring(startindex) : value.Substring(startindex, length));
						}
						break;

					case "LEA": // LEADINGZERO(0) ex. [{LEADINGZERO(8)}] => [002124241]
						if (!function.Contains(","))
						{//no spaces
							var count = int.Parse(function.Replace("LEADINGZERO(", ""));
							if (count <= 0)
								throw new System.Exception("LEADINGZERO count must be greater than 0");

							// The value must parse as int, and other text or numbers outside Int32
							// range throw. LEADINGZERO(10) on "21241505" gives "0021241505", while
							// a count below the digit count leaves it unpadded.
							pattern = pattern.Replace(funcString, int.Parse(value).ToString("D" + count.ToString()));
						}
						else //we have the padding too
						{
							var arr = function.Split(new string[] { "," }, System.StringSplitOptions.RemoveEmptyEntries);
							var count = int.Parse(arr[1].Trim());
							if (count <= 0)
								throw new System.Exception("LEADINZERO count must be greater than 0");
							var numval = arr[0].Replace("LEADINGZERO(", "");

							// Pads the literal first argument, so LEADINGZERO(42,5) gives "00042".
							pattern = pattern.Replace(funcString, int.Parse(numval).ToString("D" + count.ToString()));
						}

						break;

					case "UCA": // UCASE( - uppercase value
						// "UCASE()" leaves no argument and uppercases the field value; a given
						// argument is uppercased instead. Casing here and in LCASE follows the
						// current culture.
						var uval = function.Replace("UCASE(", "");
						if (string.IsNullOrWhiteSpace(uval))
						{//no spaces
							pattern = pattern.Replace(funcString, value.ToUpper());
						}
						else //we have the padding too
						{
							pattern = pattern.Replace(funcString, uval.ToUpper());
						}
						break;

					case "LCA": // LCASE( - lowercase value
						var lval = function.Replace("LCASE(", "");
						if (string.IsNullOrWhiteSpace(lval))
						{//no spaces
							pattern = pattern.Replace(funcString, value.ToLower());
						}
						else //we have the padding too
						{
							pattern = pattern.Replace(funcString, lval.ToLower());
						}
						break;
					case "NCA":// NCASE( - normal case - UCASE for first letter
						var nval = function.Replace("NCASE(", "");
						if (string.IsNullOrWhiteSpace(nval))
						{//no spaces
							// ToTitleCase leaves all-uppercase words unchanged, so "ACME corp"
							// gives "ACME Corp".
							pattern = pattern.Replace(funcString, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value));
						}
						else //we have the padding too
						{
							pattern = pattern.Replace(funcString, CultureInfo.CurrentCulture.TextInfo.ToTitleCase(nval));
						}
						break;
					default:
						// The message shows the whole configured format, not the group that
						// failed.
						throw new System.Exception($"Invalid output format '{OutputFormat}'");
				}

			}
		}
		return pattern;

	}

	/// <summary>
	/// Converts field formatting settings to <see cref="XmlNode"/> class
	/// </summary>
	/// <param name="xml"><see cref="XmlDocument"/> class</param>
	/// <returns><see cref="XmlNode"/> class</returns>
	public override XmlElement SaveToXml(XmlDocument xml)
	{
		// Child element names must match the names read in LoadFromXml.
		var nodeMain = base.SaveToXml(xml);

		var node = xml.CreateElement("RemoveSpaces");
		node.InnerText = RemoveSpaces.ToString();
		nodeMain.AppendChild(node);

		node = xml.CreateElement("CheckRemoveChars");
		node.InnerText = CheckRemoveChars.ToString();
		nodeMain.AppendChild(node);

		node = xml.CreateElement("CheckRemoveExceptChars");
		node.InnerText = CheckRemoveExceptChars.ToString();
		nodeMain.AppendChild(node);

		node = xml.CreateElement("CheckReplaceChars");
		node.InnerText = CheckReplaceChars.ToString();
		nodeMain.AppendChild(node);

		node = xml.CreateElement("RemoveExceptChars");
		node.InnerText = RemoveExceptChars;
		nodeMain.AppendChild(node);

		node = xml.CreateElement("RemoveChars");
		node.InnerText = RemoveChars;
		nodeMain.AppendChild(node);

		node = xml.CreateElement("OutputFormat");
		node.InnerText = OutputFormat;
		nodeMain.AppendChild(node);

		node = xml.CreateElement("ReplaceChars");
		// Pairs are joined with ';', so a ';' inside a pair cannot be read back as one entry.
		node.InnerText = string.Join(";", ReplaceChars);
		nodeMain.AppendChild(node);

		return nodeMain;
	}

	/// <summary>
	/// Loads field formatting settings from <see cref="XmlNode"/>
	/// </summary>
	/// <param name="xnMain"><see cref="XmlNode"/> structure</param>
	/// <param name="optional">flag to load as optional</param>
	/// <returns>loaded field formatting settings</returns>
	public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
	{
		base.LoadFromXml(xnMain, optional);
		RemoveSpaces = SettingsLoader.LoadBoolean(xnMain, "RemoveSpaces", optional);
		CheckRemoveChars = SettingsLoader.LoadBoolean(xnMain, "CheckRemoveChars", optional);
		CheckRemoveExceptChars = SettingsLoader.LoadBoolean(xnMain, "CheckRemoveExceptChars", optional);
		CheckReplaceChars = SettingsLoader.LoadBoolean(xnMain, "CheckReplaceChars", optional);
		RemoveChars = SettingsLoader.LoadString(xnMain, "RemoveChars", optional);
		RemoveExceptChars = SettingsLoader.LoadString(xnMain, "RemoveExceptChars", optional);
		OutputFormat = SettingsLoader.LoadString(xnMain, "OutputFormat", optional);
		// An empty stored list splits into one empty entry, so Validate reports it as an invalid
		// pair rather than as missing.
		ReplaceChars = SettingsLoader.LoadString(xnMain, "ReplaceChars", optional).Split(';').ToList();
		return this;
	}

	/// <summary>
	/// Performs all field formatting settings checks
	/// </summary>
	/// <returns>list of errors</returns>
	public override List<ValidateResult> Validate()
	{
		var result = new List<ValidateResult>();

		//there must be equal amount of "(" and ")" and "{" and "}" in output format string - try to catch all errors at once
		try
		{
			if (OutputFormat.Count(p => p == '(') != OutputFormat.Count(p => p == ')'))
			{
				result.Add(new ValidateResult($"Invalid number of '(' and ')' in output format : {OutputFormat}"));
			}
			else if (OutputFormat.Count(p => p == '{') != OutputFormat.Count(p => p == '}'))
			{
				result.Add(new ValidateResult($"Invalid number of '{{' and '}}' in output format : {OutputFormat}"));
			}
			else
			{
				// Brace and parenthesis counts are checked first, and only balanced formats get a
				// trial parse. The sample is all digits, so LEADINGZERO can parse it. Any
				// exception becomes one generic error, and the parsed result is discarded.
				ParseOutput(OutputFormat, "21241505");
			}
		}
		catch (System.Exception)
		{
			result.Add(new ValidateResult($"Invalid output format : {OutputFormat}"));
		}

		if (CheckRemoveChars && string.IsNullOrWhiteSpace(RemoveChars))
		{
			result.Add(new ValidateResult("Remove chars is checked but no chars specified"));
		}

		if (CheckReplaceChars && !ReplaceChars.Any())
		{
			result.Add(new ValidateResult("Replace chars is checked but no char substitutions specified"));
		}

		if (CheckReplaceChars)
		{
			// Every entry must be exactly two characters here, while FormatValue only skips the
			// others.
			if (ReplaceChars.Any(p => p.Length != 2))
			{
				result.Add(new ValidateResult("Replace chars is invalid. Usage: ab;cd;ef"));
			}
		}


		if (CheckRemoveExceptChars && string.IsNullOrWhiteSpace(RemoveExceptChars))
		{
			result.Add(new ValidateResult("Remove except chars is checked but no chars specified"));
		}


		return result;
	}
	#endregion
}
}
