/*
 * Normalizes a free-typed amount string into fixed-decimal text, and saves or loads its options as
 * XML. FormatValue removes spaces, turns commas into dots and keeps only digits, minus signs and
 * dots. It then uses the position of the last dot to decide whether the tail is a two- or
 * three-digit fraction; every other dot is dropped as a separator. A trailing minus makes the
 * value negative, and the result is rounded to OutputDecimalCount places with the dot swapped for
 * OutputDecimalSign.
 */
using System;
using System.Linq;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters;

[Serializable]
public class FieldFormatterAmount : FieldFormatterBase
{
    public override FieldFormatterTypes FieldFormatterType => FieldFormatterTypes.Amount;

    public FieldFormatterAmount()
    {
        // These defaults give two decimals with a dot, so 5 is output as "5.00"; LoadFromXml
        // overwrites both.
        OutputDecimalCount = 2;
        OutputDecimalSign = ".";
    }

    public bool AllowNegativeAmounts { get; set; }
    
    public bool AllowThreeDecimals { get; set; }

    public bool DefaultEmptyField { get; set; }
    
    public string OutputDecimalSign { get; set; }
    
    /// <summary>
    /// The amount of decimals to always appear to the final output.
    /// </summary>
    public int OutputDecimalCount { get; set; }
    
    public override string FormatValue(string value, Action<string> logMsg = null, Action<string> logInfo = null, CancellationToken ct = default, SrcApplications source = SrcApplications.Other)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (DefaultEmptyField)
            {
                // Starts from "0" plus the sign, then pads with zeros to 2 + OutputDecimalCount
                // characters: two decimals with "." give "0.00", and zero decimals give just "0".
                return ("0" + (OutputDecimalCount > 0 ? OutputDecimalSign : "")).PadRight(OutputDecimalCount > 0 ? 2 + OutputDecimalCount : 1 + OutputDecimalCount, '0');
            }

            // Without DefaultEmptyField, blank input stays blank instead of becoming zero.
            return "";
        }

        value = value.Replace(" ", "");
        // From here on commas count as decimal dots, so "1,50" and "1.50" are treated alike.
        value = value.Replace(",", ".");
        bool tempNegativeValue = false;
        
        if (!AllowNegativeAmounts)
        {
            // When negatives are not allowed, every minus is dropped, so "-5" formats as 5.00 and
            // the trailing-minus check below never fires.
            value = value.Replace("-", "");
        }
        else
        {
            // The pair ".-" is removed as a unit, so "12.-" becomes "12" and formats as 12.00.
            value = value.Replace(".-", "");
        }
        
        var allowedChars = "0123456789-.";
        var sb = "";
        // Any other character, such as a currency sign or letter, is discarded here.
        foreach (var c in value)
        {
            if (allowedChars.Contains(c))
            {
                sb += c;    
            }
        }


        // A trailing minus, as in "12.50-", removes every minus sign; the sign is applied again
        // after parsing.
        if (sb.EndsWith("-"))
        {
            sb = sb.Replace("-", "");
            tempNegativeValue = true;
        }
        
        decimal finalValue;
        // A dot exactly three characters from the end means two decimals: "12.345.67" becomes
        // "1234567", and whole part 12345 plus 67/100 gives 12345.67. The length test sends ".50"
        // to the last branch, where it gives 50.
        if (sb.LastIndexOf(".") == sb.Length - 3 && sb.Length > 3)
        {
            sb = sb.Replace(".", "");

            // The whole part is parsed as int, so it must fit the Int32 range.
            int intValue = int.Parse(sb.Substring(0, sb.Length - 2));
            // The fraction takes the sign of the amount, so "-12.50" gives -12 - 0.50 =
            // -12.5.
            finalValue = (sb.StartsWith("-") ? -1 : 1) * decimal.Parse(sb.Substring(sb.Length - 2)) / 100 + intValue;
        }
        else if (AllowThreeDecimals && sb.LastIndexOf(".") == sb.Length - 4 && sb.Length > 3)
        {
            // This branch is reached only with AllowThreeDecimals: "1.234" gives 1 + 234/1000 =
            // 1.234. Without the flag it falls through to the branch below and gives 1234.
            sb = sb.Replace(".", "");
            
            int intValue = int.Parse(sb.Substring(0, sb.Length - 3));
            finalValue = (sb.StartsWith("-") ? -1 : 1) * decimal.Parse(sb.Substring(sb.Length - 3)) / 1000 + intValue;
        }
        else
        {
            // With no recognised fraction, all dots count as separators, so "1.000" gives 1000; a
            // string left with no digits makes decimal.Parse throw.
            sb = sb.Replace(".", "");
            finalValue = decimal.Parse(sb);
        }

        // The trailing minus is applied to the parsed value here; a value of zero is left as is.
        if (tempNegativeValue && finalValue > 0)
        {
            finalValue = -finalValue;
        }
        
        // Math.Round on decimal rounds half to even, so with two decimals 1.235 becomes 1.24 and
        // 1.245 also becomes 1.24.
        var result = Math.Round(finalValue, OutputDecimalCount);

        // The "F" format uses the current culture's decimal separator and no group separators, so
        // both comma and dot are replaced to force OutputDecimalSign.
        return result.ToString("F" + OutputDecimalCount).Replace(",", OutputDecimalSign).Replace(".", OutputDecimalSign);
    }

    /// <summary>
    /// Writes the flags and output settings as child elements of the base element; the names must
    /// match those LoadFromXml reads.
    /// </summary>
    public override XmlElement SaveToXml(XmlDocument xml)
    {
        // Add own main node
        var xmlBase = base.SaveToXml(xml);

        XmlElement xn = xml.CreateElement("DefaultEmptyField");
        xn.InnerText = DefaultEmptyField.ToString();
        xmlBase.AppendChild(xn);
        
        xn = xml.CreateElement("AllowNegativeAmounts");
        xn.InnerText = AllowNegativeAmounts.ToString();
        xmlBase.AppendChild(xn);

        xn = xml.CreateElement("AllowThreeDecimals");
        xn.InnerText = AllowThreeDecimals.ToString();
        xmlBase.AppendChild(xn);

        xn = xml.CreateElement("DefaultEmptyField");
        xn.InnerText = DefaultEmptyField.ToString();
        xmlBase.AppendChild(xn);

        xn = xml.CreateElement("OutputDecimalCount");
        xn.InnerText = OutputDecimalCount.ToString();
        xmlBase.AppendChild(xn);
        
        xn = xml.CreateElement("OutputDecimalSign");
        xn.InnerText = OutputDecimalSign;
        xmlBase.AppendChild(xn);

        return xmlBase;
    }


    /// <summary>
    /// Reads the same elements back after the base settings; values read here replace the
    /// constructor defaults.
    /// </summary>
    public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
    {
        // Variables loaded from base
        base.LoadFromXml(xnMain, optional);

        DefaultEmptyField = SettingsLoader.LoadBoolean(xnMain, "DefaultEmptyField", optional);
        AllowNegativeAmounts = SettingsLoader.LoadBoolean(xnMain, "AllowNegativeAmounts", optional);
        AllowThreeDecimals = SettingsLoader.LoadBoolean(xnMain, "AllowThreeDecimals", optional);
        DefaultEmptyField = SettingsLoader.LoadBoolean(xnMain, "DefaultEmptyField", optional);
        OutputDecimalSign = SettingsLoader.LoadString(xnMain, "OutputDecimalSign", optional);
        OutputDecimalCount = SettingsLoader.LoadInteger(xnMain, "OutputDecimalCount", optional);
        
        return this;
    }
}
