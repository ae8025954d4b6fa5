/*
 * Checks an extracted VAT number against the checksum rules of each country selected on the rule.
 * Validate first reduces the current alternative's value to upper-case letters and digits and
 * writes that back. It then tries one static per-country validator after another in a fixed order
 * and stops at the first that accepts. Each validator strips its country prefix, checks length and
 * character classes, computes a check value with GetInt and sometimes ConvertInt, and returns the
 * prefixed number or null; any exception inside a validator becomes null. UpdateField turns that
 * result into pass or fail and, when FormatValue is set, stores the prefixed form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting;

#nullable disable
namespace Brateria.Enterprise.Activities.Validation.Settings.ValidationRules.ValidationRuleFunctions
{
  /// <summary>
  /// Rule function that passes a value only when at least one of the selected countries' validators
  /// accepts it.
  /// </summary>
  [Serializable]
  public class FunctionVat : FunctionCountryBase
  {
    /// <summary>
    /// Tags the instance with its function type so that the inherited rule machinery can tell this
    /// function apart from other country-based functions.
    /// </summary>
    public FunctionVat()
    {
      this.FunctionType = ValidationRuleFunctionTypes.Vat;
    }

    /// <summary>
    /// Kept out of XML serialization because the list is fixed and built in code.
    /// </summary>
    [XmlIgnore]
    public override List<Country> SupportedCountries
    {
      get
      {
        // Built lazily on first read and cached in the inherited field, so every later call
        // returns the same list instance; changing that list changes what later callers see.
        if (this.supportedCountries == null)
          this.supportedCountries = new List<Country>((IEnumerable<Country>) new Country[27]
          {
            Country.Austria,
            Country.Belgium,
            Country.Bulgaria,
            Country.Cyprus,
            Country.CzechRepublic,
            Country.Denmark,
            Country.Estonia,
            Country.Finland,
            Country.France,
            Country.Germany,
            Country.Greece,
            Country.Hungary,
            Country.Ireland,
            Country.Italy,
            Country.Latvia,
            Country.Lithuania,
            Country.Luxembourg,
            Country.Malta,
            Country.Netherlands,
            Country.Poland,
            Country.Portugal,
            Country.Romania,
            Country.Slovakia,
            Country.Slovenia,
            Country.Spain,
            Country.Sweden,
            Country.UnitedKingdom
          });
        return this.supportedCountries;
      }
    }

    /// <summary>
    /// Succeeds on the first selected country whose validator returns a non-null string. The order
    /// of the checks matters only for formatting: with FormatValue set, the value is rewritten in
    /// the form of the first country that accepts it, even if a later country would also accept it.
    /// </summary>
    public override IValidationRuleResult Validate(
      WorkflowDocument doc,
      IExtractionResult field,
      IAlternative currAlternative,
      int processId,
      IProgress<ProgressMessage> progress,
      CancellationToken ct)
    {
      // Empty or whitespace input fails at once, with the same message as a value that no country
      // accepts.
      if (string.IsNullOrWhiteSpace(currAlternative.Value))
        return (IValidationRuleResult) new ValidationRuleResult(false, "VAT number does not not match any of the selected formats");
      // Upper-casing comes first so that lower-case letters survive the character filter below and
      // country prefixes such as "fr" match the upper-case prefixes the validators remove.
      string upperValue = currAlternative.Value.ToUpper();
      StringBuilder stringBuilder = new StringBuilder();
      string allowedChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
      // Drops spaces, dots, dashes and any other character outside A–Z and 0–9; for example "fr
      // 32-123 456 789" becomes "FR32123456789".
      foreach (char ch in upperValue)
      {
        if (allowedChars.Contains(ch))
          stringBuilder.Append(ch);
      }
      string vat = stringBuilder.ToString();
      // The cleaned string is written back before any country check runs, so the alternative keeps
      // the cleaned value even when validation fails.
      currAlternative.Value = vat;
      // Each check runs only if the country is in the inherited Countries selection; UpdateField
      // returns false for a null result, so the chain moves on to the next country.
      if (this.Countries.Contains(Country.France) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_FR(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Belgium) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_BE(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Netherlands) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_NL(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Germany) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_DE(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Luxembourg) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_LU(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Austria) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_AT(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Bulgaria) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_BG(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Cyprus) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_CY(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.CzechRepublic) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_CZ(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Denmark) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_DK(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Estonia) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_EE(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Greece) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_EL(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Spain) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_ES(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Finland) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_FI(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.UnitedKingdom) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_UK(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Hungary) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_HU(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Ireland) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_IE(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Italy) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_IT(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Lithuania) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_LT(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Latvia) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_LV(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Malta) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_MT(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Poland) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_PL(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Portugal) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_PT(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Romania) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_RO(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Sweden) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_SE(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Slovakia) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_SK(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      if (this.Countries.Contains(Country.Slovenia) && this.UpdateField(currAlternative, FunctionVat.ValidateVAT_SI(vat)))
        return (IValidationRuleResult) new ValidationRuleResult(true);
      // Reached when no selected country accepted the value, including when no country is
      // selected.
      return (IValidationRuleResult) new ValidationRuleResult(false, "VAT number does not not match any of the selected formats");
    }

    /// <summary>
    /// Maps a validator result to pass or fail: null means rejected, and any other string is the
    /// accepted, prefixed number, which replaces the alternative's value only when FormatValue is
    /// set.
    /// </summary>
    private bool UpdateField(IAlternative alt, string res)
    {
      if (res == null)
        return false;
      if (this.FormatValue)
        alt.Value = res;
      return true;
    }

    /// <summary>
    /// Accepts two to ten digits after "RO" is removed. The first digit must not be zero, shorter
    /// numbers are left-padded to ten digits, and the last digit is checked against weights
    /// 7,5,3,2,1,7,5,3,2 on the first nine.
    /// </summary>
    private static string ValidateVAT_RO(string vat)
    {
      try
      {
        // Replace removes every occurrence of the prefix, not only a leading one; every validator
        // below strips its prefix the same way.
        vat = vat.Replace("RO", "");
        char ch = '0';
        // The first character is captured before padding, so it is the original leading digit;
        // lengths of 0, 1 or over 10 leave ch at '0' and are rejected below.
        if (vat.Length < 10 && vat.Length > 1)
        {
          ch = vat[0];
          vat = "0000000000".Substring(0, 10 - vat.Length) + vat;
        }
        else if (vat.Length == 10)
          ch = vat[0];
        if (ch == '0')
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // The lambda captures index and increments it once per weight, so Sum pairs weight k with
        // digit k in order. Each checksum below declares a fresh index for this reason. Example
        // "12345674" pads to "0012345674": 0+0+3+4+3+28+25+18+14 = 95, 950 % 11 = 4, which matches
        // the last digit 4.
        int sum = ((IEnumerable<int>) new int[9]
        {
          7,
          5,
          3,
          2,
          1,
          7,
          5,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m));
        // A result of 10 cannot match a single digit, so it is mapped to 0.
        int i = sum * 10 % 11;
        if (i == 10)
          i = 0;
        return i == FunctionVat.GetInt(vat[9]) ? "RO" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Greek numbers use the "EL" prefix; an eight-digit number gets a leading zero so that both
    /// lengths share one nine-digit checksum.
    /// </summary>
    private static string ValidateVAT_EL(string vat)
    {
      try
      {
        vat = vat.Replace("EL", "");
        if (vat.Length == 8)
          vat = "0" + vat;
        if (vat.Length != 9)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // Weights are the powers of two from 256 down to 2 on the first eight digits; the sum is
        // taken modulo 11 and then modulo 10, which turns a remainder of 10 into 0.
        int i = ((IEnumerable<int>) new int[8]
        {
          256 /*0x0100*/,
          128 /*0x80*/,
          64 /*0x40*/,
          32 /*0x20*/,
          16 /*0x10*/,
          8,
          4,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11 % 10;
        return i == FunctionVat.GetInt(vat[8]) ? "EL" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Removes "ATU" and expects eight characters; there is no separate digit check, and a
    /// non-digit either throws on indexing or gives an out-of-range value that fails the
    /// comparison.
    /// </summary>
    private static string ValidateVAT_AT(string vat)
    {
      try
      {
        vat = vat.Replace("ATU", "");
        if (vat.Length != 8)
          return (string) null;
        int sum = 0;
        int weight = 2;
        // Weight starts at 2 and flips before its first use, so the seven digits get weights
        // 1,2,1,2,1,2,1. A doubled digit above 9 has 9 subtracted, which equals the sum of its two
        // digits.
        for (int index = 0; index < 7; ++index)
        {
          weight = weight == 2 ? 1 : 2;
          int product = FunctionVat.GetInt(vat[index]) * weight;
          int digitSum = product > 9 ? product - 9 : product;
          sum += digitSum;
        }
        // The sum is at most 63, so 96 - sum stays positive and % 10 never goes negative. Example
        // "12345675": 1+4+3+8+5+3+7 = 31, 96 - 31 = 65, 65 % 10 = 5, matching the last digit.
        int check = (96 /*0x60*/ - sum) % 10;
        return check == FunctionVat.GetInt(vat[7]) ? "ATU" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Accepts nine or ten digits after "BE"; a ten-digit number must start with 0, and a
    /// nine-digit one is given that leading 0.
    /// </summary>
    private static string ValidateVAT_BE(string vat)
    {
      try
      {
        vat = vat.Replace("BE", "");
        // The regex runs under the shared timeout from Global.RegexTimeout; a timeout throws and
        // is swallowed into a null result.
        if (!Regex.IsMatch(vat, "^[0-9]{9,10}$", RegexOptions.None, TimeSpan.FromMilliseconds((double) Brateria.Enterprise.Common.Global.RegexTimeout)))
          return (string) null;
        if (vat.Length == 10 && vat[0] != '0')
          return (string) null;
        if (vat.Length == 9)
          vat = "0" + vat;
        // The first eight digits form the body and the last two the check. Example "0123456749":
        // 1234567 % 97 = 48 and 97 - 48 = 49, which matches.
        int body = int.Parse(vat.Substring(0, 8));
        int check = int.Parse(vat.Substring(8, 2));
        return 97 - body % 97 == check ? "BE" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Nine digits; weights 1 to 8 on the first eight, modulo 11. A remainder of 10 is never
    /// mapped, so it can never equal the one-digit check and such numbers are rejected.
    /// </summary>
    private static string ValidateVAT_BG(string vat)
    {
      try
      {
        vat = vat.Replace("BG", "");
        if (vat.Length != 9)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        int i = ((IEnumerable<int>) new int[8]
        {
          1,
          2,
          3,
          4,
          5,
          6,
          7,
          8
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        return i == FunctionVat.GetInt(vat[8]) ? "BG" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Expects eight digits followed by an upper-case letter A–Z, which acts as the check
    /// character.
    /// </summary>
    private static string ValidateVAT_CY(string vat)
    {
      try
      {
        vat = vat.Replace("CY", "");
        if (vat.Length != 9)
          return (string) null;
        if ((int) vat[8] < 65 || (int) vat[8] > 90)
          return (string) null;
        string digits = vat.Substring(0, 8);
        foreach (char c in digits)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // Rejects numbers whose first digit is '2', '6', '7' or '8', and those starting with "12".
        if ((int) vat[0] == 50 || (int) vat[0] == 54 || (int) vat[0] == 55 || (int) vat[0] == 56)
          return (string) null;
        if (vat.Substring(0, 2) == "12")
          return (string) null;
        int sum = 0;
        // Digits at even indexes go through a fixed substitution: 0→1, 1→0, 2→5, 3→7, 4→9, and
        // otherwise 2v+3, so 5 gives 13 and 9 gives 21. Digits at odd indexes are added as they
        // are.
        for (int index = 0; index < 8; ++index)
        {
          int val = FunctionVat.GetInt(vat[index]);
          if (index % 2 == 0)
          {
            switch (val)
            {
              case 0:
                val = 1;
                break;
              case 1:
                val = 0;
                break;
              case 2:
                val = 5;
                break;
              case 3:
                val = 7;
                break;
              case 4:
                val = 9;
                break;
              default:
                val = val * 2 + 3;
                break;
            }
          }
          sum += val;
        }
        // The sum modulo 26 picks a letter counted from 'A'. Example "00000000E": the four
        // even-index zeros each become 1, the sum is 4, and 'A'+4 is 'E'.
        return 65 + (char) (sum % 26) == (int) vat[8] ? "CY" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Longer Czech forms of 11 to 13 characters lose their first three characters, and only an
    /// eight-digit result is checksummed.
    /// </summary>
    private static string ValidateVAT_CZ(string vat)
    {
      try
      {
        vat = vat.Replace("CZ", "");
        if (vat.Length == 11 || vat.Length == 12 || vat.Length == 13)
          vat = vat.Substring(3);
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        int sum = ((IEnumerable<int>) new int[7]
        {
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m));
        // The check is 11 minus the weighted remainder, with 10 mapped to 0 and 11 to 1. Example
        // "12345679": 8+14+18+20+20+18+14 = 112, 112 % 11 = 2, and 11 - 2 = 9.
        int i = 11 - sum % 11;
        if (i == 10)
          i = 0;
        if (i == 11)
          i = 1;
        return i == FunctionVat.GetInt(vat[7]) ? "CZ" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Nine characters; the check is a running product chain rather than a weighted sum, so each
    /// step depends on the one before.
    /// </summary>
    private static string ValidateVAT_DE(string vat)
    {
      try
      {
        vat = vat.Replace("DE", "");
        if (vat.Length != 9)
          return (string) null;
        int product = 10;
        // The chain starts at 10. For each digit, (digit + product) % 10 is taken, with 0 replaced
        // by 10, then doubled modulo 11. For example, a first digit 1 gives (1+10) % 10 = 1, so
        // product becomes 2.
        for (int index = 0; index < 8; ++index)
        {
          int digitSum = (FunctionVat.GetInt(vat[index]) + product) % 10;
          if (digitSum == 0)
            digitSum = 10;
          product = 2 * digitSum % 11;
        }
        // The check digit is 11 minus the final product, with a result of 10 mapped to 0.
        int check = 11 - product == 10 ? 0 : 11 - product;
        return check == FunctionVat.GetInt(vat[8]) ? "DE" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Eight digits pass when the weighted sum with weights 2,7,6,5,4,3,2,1 is divisible by 11, so
    /// there is no separate check digit to compare. Example "13585628": 2+21+30+40+20+18+4+8 = 143
    /// = 11 × 13.
    /// </summary>
    private static string ValidateVAT_DK(string vat)
    {
      try
      {
        vat = vat.Replace("DK", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        return ((IEnumerable<int>) new int[8]
        {
          2,
          7,
          6,
          5,
          4,
          3,
          2,
          1
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11 == 0 ? "DK" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_EE(string vat)
    {
      try
      {
        vat = vat.Replace("EE", "");
        if (vat.Length != 9)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // Weights repeat 3,7,1 across the first eight digits.
        int sum = ((IEnumerable<int>) new int[8]
        {
          3,
          7,
          1,
          3,
          7,
          1,
          3,
          7
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m));
        // Rounds up to the next multiple of ten strictly above the sum, and % 10 turns a gap of 10
        // into 0: a sum of 43 gives 50 and a check of 7, and a sum of 40 gives 50 and a check of
        // 0.
        int roundedUp = (sum / 10 + 1) * 10;
        int i = (roundedUp - sum) % 10;
        return i == FunctionVat.GetInt(vat[8]) ? "EE" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_FI(string vat)
    {
      try
      {
        vat = vat.Replace("FI", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // The check is 11 minus the weighted remainder; 10 is rejected outright and 11 becomes 0.
        // Example "12345671": 7+18+30+20+40+24+14 = 153, 153 % 11 = 10, and 11 - 10 = 1.
        int i = 11 - ((IEnumerable<int>) new int[7]
        {
          7,
          9,
          10,
          5,
          8,
          4,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        if (i == 10)
          return (string) null;
        if (i == 11)
          i = 0;
        return i == FunctionVat.GetInt(vat[7]) ? "FI" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Eleven digits: the first two are the key and the remaining nine the base number.
    /// </summary>
    private static string ValidateVAT_FR(string vat)
    {
      try
      {
        vat = vat.Replace("FR", "");
        if (vat.Length != 11)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int siren = int.Parse(vat.Substring(2));
        int key = int.Parse(vat.Substring(0, 2));
        // Example "32123456789": 123456789 % 97 = 39, 12 + 3 × 39 = 129, and 129 % 97 = 32, which
        // matches the key.
        return (12 + 3 * (siren % 97)) % 97 == key ? "FR" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_HU(string vat)
    {
      try
      {
        vat = vat.Replace("HU", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // The check is 10 minus the weighted sum's last digit, with 10 mapped to 0. Example
        // "12345676": 9+14+9+4+45+42+21 = 144, and 10 - 4 = 6.
        int check = 10 - ((IEnumerable<int>) new int[7]
        {
          9,
          7,
          3,
          1,
          9,
          7,
          3
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 10;
        if (check == 10)
          check = 0;
        return check == FunctionVat.GetInt(vat[7]) ? "HU" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Eight characters in one of two layouts, checked in turn. In the first, a digit is followed
    /// by a letter, '+' or '*', then five digits. In the second, seven digits come first. Both end
    /// in a letter A–W.
    /// </summary>
    private static string ValidateVAT_IE(string vat)
    {
      try
      {
        vat = vat.Replace("IE", "");
        if (vat.Length != 8)
          return (string) null;
        string digits = string.Empty;
        bool valid = true;
        if ((int) vat[0] < 48 /*0x30*/ || (int) vat[0] > 57)
          valid = false;
        if ((int) vat[1] < 65 || (int) vat[1] > 90)
        {
          if ((int) vat[1] != 43 && (int) vat[1] != 42)
            valid = false;
        }
        if ((int) vat[7] < 65 || (int) vat[7] > 87)
          valid = false;
        string middle = vat.Substring(2, 5);
        foreach (char c in middle)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
          {
            valid = false;
            break;
          }
        }
        // In the first layout the seven checksum digits are a zero, the five middle digits and
        // then the leading digit; the character at index 1 does not enter the checksum.
        digits = valid ? "0" + vat[2].ToString() + vat[3].ToString() + vat[4].ToString() + vat[5].ToString() + vat[6].ToString() + vat[0].ToString() : digits;
        // The second layout is tried only when the first one failed and starts again from a valid
        // flag.
        if (!valid)
        {
          valid = true;
          if ((int) vat[7] < 65 || (int) vat[7] > 87)
            valid = false;
          string leading = vat.Substring(0, 7);
          foreach (char c in leading)
          {
            if ((int) c < 48 /*0x30*/ || (int) c > 57)
            {
              valid = false;
              break;
            }
          }
          digits = valid ? vat[0].ToString() + vat[1].ToString() + vat[2].ToString() + vat[3].ToString() + vat[4].ToString() + vat[5].ToString() + vat[6].ToString() : digits;
        }
        if (!valid)
          return (string) null;
        int index = 0;
        // The weighted sum modulo 23 indexes a letter table that starts with 'W' for 0. Example
        // "1234567T": 8+14+18+20+20+18+14 = 112, 112 % 23 = 20, and entry 20 is 'T'.
        int i = ((IEnumerable<int>) new int[7]
        {
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(digits[index++]) * m)) % 23;
        return "WABCDEFGHIJKLMNOPQRSTUV"[i] == vat[7] ? "IE" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Eleven digits, with an office code in positions 7–9 and a Luhn-style check digit at the end.
    /// </summary>
    private static string ValidateVAT_IT(string vat)
    {
      try
      {
        vat = vat.Replace("IT", "");
        if (vat.Length != 11)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int office = int.Parse(vat.Substring(7, 3));
        // The office code must be 1–101 or one of the listed extra values; the && operators bind
        // tighter than ||, so any code above 101 not in that list is rejected.
        if (office < 1 || office > 101 && office != 120 && office != 121 && office != 999 && office != 888)
          return (string) null;
        int evenSum = FunctionVat.GetInt(vat[0]) + FunctionVat.GetInt(vat[2]) + FunctionVat.GetInt(vat[4]) + FunctionVat.GetInt(vat[6]) + FunctionVat.GetInt(vat[8]);
        // Digits at odd indexes are doubled and reduced to the sum of their digits through
        // ConvertInt, while digits at even indexes are added as they are.
        int oddSum = FunctionVat.ConvertInt(FunctionVat.GetInt(vat[1])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[3])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[5])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[7])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[9]));
        // The outer % 10 makes a total that is already a multiple of ten give a check of 0 instead
        // of 10.
        int check = (10 - (evenSum + oddSum) % 10) % 10;
        return check == FunctionVat.GetInt(vat[10]) ? "IT" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Accepts nine-digit and twelve-digit numbers, both requiring a '1' in the second-to-last
    /// position. A nine-digit number that fails its check falls through the twelve-digit branch and
    /// ends as null.
    /// </summary>
    private static string ValidateVAT_LT(string vat)
    {
      try
      {
        vat = vat.Replace("LT", "");
        if (vat.Length == 9)
        {
          foreach (char c in vat)
          {
            if ((int) c < 48 /*0x30*/ || (int) c > 57)
              return (string) null;
          }
          if ((int) vat[7] != 49)
            return (string) null;
          // Weights 1 to 8. If the remainder is 10, a second pass with weights 3–9 and 1 is made,
          // and a second 10 becomes 0.
          int sum = 0;
          for (int index = 0; index < 8; ++index)
            sum += FunctionVat.GetInt(vat[index]) * (index + 1);
          int check = sum % 11;
          if (check == 10)
          {
            int index = 0;
            check = ((IEnumerable<int>) new int[8]
            {
              3,
              4,
              5,
              6,
              7,
              8,
              9,
              1
            }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
            if (check == 10)
              check = 0;
          }
          if (check == FunctionVat.GetInt(vat[8]))
            return "LT" + vat;
        }
        if (vat.Length == 12)
        {
          foreach (char c in vat)
          {
            if ((int) c < 48 /*0x30*/ || (int) c > 57)
              return (string) null;
          }
          if ((int) vat[10] != 49)
            return (string) null;
          int sum = 0;
          for (int index = 0; index < 9; ++index)
            sum += FunctionVat.GetInt(vat[index]) * (index + 1);
          // Adding digit 9 once and digit 10 twice extends the weights to 1–9, 1, 2; the fallback
          // pass uses 3–9, 1, 2, 3, 4.
          int check = (sum + FunctionVat.GetInt(vat[9]) + 2 * FunctionVat.GetInt(vat[10])) % 11;
          if (check == 10)
          {
            int index = 0;
            check = ((IEnumerable<int>) new int[11]
            {
              3,
              4,
              5,
              6,
              7,
              8,
              9,
              1,
              2,
              3,
              4
            }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
            if (check == 10)
              check = 0;
          }
          if (check == FunctionVat.GetInt(vat[11]))
            return "LT" + vat;
        }
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_LU(string vat)
    {
      try
      {
        // Eight digits pass when the first six, read as a number, modulo 89 equal the last two.
        // Example "12345613": 123456 % 89 = 13.
        vat = vat.Replace("LU", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        return int.Parse(vat.Substring(0, 6)) % 89 == int.Parse(vat.Substring(6, 2)) ? "LU" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_LV(string vat)
    {
      try
      {
        vat = vat.Replace("LV", "");
        if (vat.Length != 11)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // A first digit above '3' selects the weighted checksum; any other first digit selects the
        // date-based check below.
        if ((int) vat[0] > 51)
        {
          int index = 0;
          // The weighted remainder r lies in 0–10, so 3 - r lies in -7 to 3. Values below -1 are
          // lifted by 11, and -1 is rejected because it has no one-digit check.
          int check = 3 - ((IEnumerable<int>) new int[10]
          {
            9,
            1,
            4,
            8,
            3,
            10,
            2,
            5,
            7,
            6
          }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
          if (check < -1)
            check += 11;
          else if (check == -1)
            return (string) null;
          return check == FunctionVat.GetInt(vat[10]) ? "LV" + vat : (string) null;
        }
        // The first six digits are read as day, month and two-digit year and parsed as a date in
        // the 2000s with the current culture's rules; a parsable date is accepted with no
        // checksum.
        string dateString = "20" + vat.Substring(4, 2) + "-" + vat.Substring(2, 2) + "-" + vat.Substring(0, 2);
        DateTime result;
        if (DateTime.TryParse(dateString, out result))
          return "LV" + vat;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_MT(string vat)
    {
      try
      {
        vat = vat.Replace("MT", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // The first six digits must be at least 100001.
        if (int.Parse(vat.Substring(0, 6)) < 100001)
          return (string) null;
        int index = 0;
        // Weights 3,4,6,7,8,9 on six digits; the two-digit check is 37 minus the remainder modulo
        // 37. Example "12345634": 3+8+18+28+40+54 = 151, 151 % 37 = 3, and 37 - 3 = 34.
        int i = 37 - ((IEnumerable<int>) new int[6]
        {
          3,
          4,
          6,
          7,
          8,
          9
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 37;
        if (i == 0)
          i = 37;
        return i == int.Parse(vat.Substring(6, 2)) ? "MT" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_NL(string vat)
    {
      try
      {
        vat = vat.Replace("NL", "");
        // Twelve characters are required: nine letters or digits, a literal 'B' and two more.
        if (!Regex.IsMatch(vat, "^[A-Z0-9]{9,9}B[A-Z0-9]{2,2}$", RegexOptions.None, TimeSpan.FromMilliseconds((double) Brateria.Enterprise.Common.Global.RegexTimeout)))
          return (string) null;
        int index = 0;
        // Weights 9 down to 2 on the first eight characters, modulo 11, with 10 mapped to 0,
        // compared with the ninth. GetInt gives letters values above 9 (for example 'A' gives 17),
        // so a letter in the ninth position never matches.
        int i = ((IEnumerable<int>) new int[8]
        {
          9,
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        if (i > 9)
          i = 0;
        return i == FunctionVat.GetInt(vat[8]) ? "NL" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_PL(string vat)
    {
      try
      {
        vat = vat.Replace("PL", "");
        if (vat.Length != 10)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // The remainder itself is the check digit, and 10 is rejected. Example "1234567883":
        // 6+10+21+8+15+24+35+48+56 = 223, and 223 % 11 = 3.
        int check = ((IEnumerable<int>) new int[9]
        {
          6,
          5,
          7,
          2,
          3,
          4,
          5,
          6,
          7
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        if (check == 10)
          return (string) null;
        return check == FunctionVat.GetInt(vat[9]) ? "PL" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_PT(string vat)
    {
      try
      {
        vat = vat.Replace("PT", "");
        if (vat.Length != 9)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        int index = 0;
        // The check is 11 minus the weighted remainder, with 10 and 11 mapped to 0. Example
        // "123456789": 9+16+21+24+25+24+21+16 = 156, 156 % 11 = 2, and 11 - 2 = 9.
        int i = 11 - ((IEnumerable<int>) new int[8]
        {
          9,
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        if (i > 9)
          i = 0;
        return i == FunctionVat.GetInt(vat[8]) ? "PT" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_SE(string vat)
    {
      try
      {
        vat = vat.Replace("SE", "");
        // Twelve digits: nine body digits, a Luhn check digit and a two-digit suffix limited to
        // 00–94.
        if (vat.Length != 12)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        if (int.Parse(vat.Substring(10, 2)) < 0 || int.Parse(vat.Substring(10, 2)) > 94)
          return (string) null;
        int sum = 0;
        // Indexes 0, 2, 4, 6 and 8 are doubled through ConvertInt. Example "123456789701":
        // 2+2+6+4+1+6+5+8+9 = 43, and (10 - 3) % 10 = 7.
        for (int index = 0; index < 9; ++index)
        {
          if ((index + 1) % 2 == 1)
            sum += FunctionVat.ConvertInt(FunctionVat.GetInt(vat[index]));
          else
            sum += FunctionVat.GetInt(vat[index]);
        }
        int check = (10 - sum % 10) % 10;
        return check == FunctionVat.GetInt(vat[9]) ? "SE" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_SK(string vat)
    {
      try
      {
        vat = vat.Replace("SK", "");
        // Ten digits with no leading zero; the third digit must be one of 2, 3, 4, 7, 8 or 9.
        if (vat.Length != 10 || (int) vat[0] < 49 || (int) vat[0] > 57)
          return (string) null;
        if (!"234789".Contains(vat[2]))
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // The whole ten-digit number must be divisible by 11; long is used because ten digits can
        // exceed int's range. Example: 1020000003 = 11 × 92727273.
        return long.Parse(vat.Substring(0, 10)) % 11L == 0L ? "SK" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_SI(string vat)
    {
      try
      {
        vat = vat.Replace("SI", "");
        if (vat.Length != 8)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // Rejects a leading zero, because the first seven digits must be at least 1000000.
        if (int.Parse(vat.Substring(0, 7)) < 1000000)
          return (string) null;
        int index = 0;
        // Same weights as the Czech check, but 11 is rejected and 10 becomes 0. Example
        // "12345679": the sum is 112, 112 % 11 = 2, and 11 - 2 = 9.
        int i = 11 - ((IEnumerable<int>) new int[7]
        {
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m)) % 11;
        if (i == 10)
          i = 0;
        else if (i == 11)
          return (string) null;
        return i == FunctionVat.GetInt(vat[7]) ? "SI" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_UK(string vat)
    {
      try
      {
        vat = vat.Replace("GB", "");
        string digits;
        // Five-character forms are "GD" or "HA" followed by three digits: "GD" passes below 500
        // and "HA" above 499.
        if (vat.Length == 5)
        {
          if (vat.Substring(0, 2) != "GD" && vat.Substring(0, 2) != "HA")
            return (string) null;
          digits = vat.Substring(2);
          foreach (char c in digits)
          {
            if ((int) c < 48 /*0x30*/ || (int) c > 57)
              return (string) null;
          }
          int result;
          int.TryParse(digits, out result);
          return vat.Substring(0, 2) == "GD" && result < 500 || vat.Substring(0, 2) == "HA" && result > 499 ? "GB" + vat : (string) null;
        }
        // Otherwise nine or twelve digits are required; a twelve-digit form must not end in "000",
        // and the first nine digits must not all be zero.
        if (vat.Length != 9 && vat.Length != 12)
          return (string) null;
        foreach (char c in vat)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        if (vat.Length == 12 && vat.Substring(9) == "000")
          return (string) null;
        if (vat.Substring(0, 9) == "000000000")
          return (string) null;
        int index = 0;
        int sum = ((IEnumerable<int>) new int[7]
        {
          8,
          7,
          6,
          5,
          4,
          3,
          2
        }).Sum<int>((Func<int, int>) (m => FunctionVat.GetInt(vat[index++]) * m));
        // Digits 7 and 8 are added as a two-digit number, so together with weights 8–2 on the
        // first seven, this is a weighted sum over all nine digits.
        int total = sum + FunctionVat.GetInt(vat[7]) * 10 + FunctionVat.GetInt(vat[8]);
        // Both the plain total and the total plus 55 are tested modulo 97, and at least one of
        // them must be zero to continue.
        int shifted = total + 55;
        int remainder = total % 97;
        int shiftedRemainder = shifted % 97;
        if (remainder != 0 && shiftedRemainder != 0)
          return (string) null;
        int leadingNumber;
        int.TryParse(vat.Substring(0, 7), out leadingNumber);
        // The ranges of the seven-digit leading number are paired with the remainder that was
        // zero. The matched pairs give 1 and every other case gives 0, and the prefixed number is
        // returned only when that result is 0.
        return (remainder == 0 && leadingNumber >= 100000 && leadingNumber <= 999999 || remainder == 0 && leadingNumber >= 9490001 && leadingNumber <= 9700000 || remainder == 0 && leadingNumber >= 9990001 && leadingNumber <= 9999999 || shiftedRemainder == 0 && leadingNumber >= 1 && leadingNumber <= 100000 ? 1 : (shiftedRemainder == 0 && leadingNumber >= 100001 && leadingNumber <= 1000000 ? 1 : 0)) == 0 ? "GB" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    private static string ValidateVAT_ES(string vat)
    {
      try
      {
        vat = vat.Replace("ES", "");
        if (vat.Length != 9)
          return (string) null;
        // The seven characters between the first and the last must be digits.
        string middle = vat.Substring(1, vat.Length - 1 - 1);
        foreach (char c in middle)
        {
          if ((int) c < 48 /*0x30*/ || (int) c > 57)
            return (string) null;
        }
        // The allowed first characters depend on whether the last character is a letter or a
        // digit.
        string allowedFirst = (int) vat[8] < 48 /*0x30*/ || (int) vat[8] > 57 ? "ABCDEFGHKLMNPQRSWXYZ0123456789" : "ABCDEFGHIJUV";
        if (!allowedFirst.Contains(vat[0]))
          return (string) null;
        bool found = false;
        string letters = "ABCDEFGHNPQRSW";
        char ch = '0';
        int check = 0;
        // First case: the last character is a letter and the first comes from the "ABCDEFGHNPQRSW"
        // set. A Luhn total over positions 1–7 gives 10 - total % 10, in the range 1–10, which
        // picks a letter from A to J.
        if ((int) vat[8] < 48 /*0x30*/ || (int) vat[8] > 57)
        {
          if (letters.Contains(vat[0]))
          {
            int evenSum = FunctionVat.GetInt(vat[2]) + FunctionVat.GetInt(vat[4]) + FunctionVat.GetInt(vat[6]);
            int oddSum = FunctionVat.ConvertInt(FunctionVat.GetInt(vat[1])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[3])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[5])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[7]));
            check = 10 - (evenSum + oddSum) % 10;
            letters = "ABCDEFGHIJ";
            ch = letters[check - 1];
            found = true;
          }
        }
        // Second case: the last character is a letter and the first is K, L, M, X, Y, Z or a
        // digit. This set shares no character with the first case's set, so the two never both
        // apply.
        string nifPrefixes = "KLMXYZ0123456789";
        string nif = vat;
        if ((int) nif[8] < 48 /*0x30*/ || (int) nif[8] > 57)
        {
          if (nifPrefixes.Contains(nif[0]))
          {
            // 'Y' and 'Z' are replaced by '1' and '2'. A first character that is a digit then
            // makes the first eight digits the number; otherwise only the seven middle digits are
            // used.
            if ((int) nif[0] == 89)
              nif = "1" + nif.Substring(1);
            if ((int) nif[0] == 90)
              nif = "2" + nif.Substring(1);
            int number;
            if ((int) nif[0] >= 48 /*0x30*/ && (int) nif[0] <= 57)
            {
              found = int.TryParse(nif.Substring(0, 8), out number);
              check = number % 23 + 1;
            }
            else
            {
              found = int.TryParse(nif.Substring(1, 7), out number);
              check = number % 23 + 1;
            }
            letters = "TRWAGMYFPDXBNJZSQVHLCKE";
            // Because check is the remainder plus one, the letter used is table[number % 23].
            // Example "12345678Z": 12345678 % 23 = 14, and entry 14 is 'Z'.
            ch = letters[check - 1];
            found = true;
          }
        }
        // Third case: a digit in the last position is checked with the same Luhn total, and % 10
        // turns a check of 10 into '0'.
        if ((int) vat[8] >= 48 /*0x30*/ && (int) vat[8] <= 57)
        {
          int evenSum = FunctionVat.GetInt(vat[2]) + FunctionVat.GetInt(vat[4]) + FunctionVat.GetInt(vat[6]);
          int oddSum = FunctionVat.ConvertInt(FunctionVat.GetInt(vat[1])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[3])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[5])) + FunctionVat.ConvertInt(FunctionVat.GetInt(vat[7]));
          check = 10 - (evenSum + oddSum) % 10;
          ch = (char) (48 + check % 10);
          found = true;
        }
        if (!found)
          return (string) null;
        return (int) ch == (int) vat[8] ? "ES" + vat : (string) null;
      }
      catch (Exception ex)
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Returns the character's offset from '0'; digits give 0–9, and letters give larger values,
    /// such as 17 for 'A'.
    /// </summary>
    private static int GetInt(char c) => Convert.ToInt32(c) - Convert.ToInt32('0');

    /// <summary>
    /// Returns the digit sum of the doubled digit; the % binds to 2 * i. Example: 7 doubles to 14,
    /// and 7 / 5 + 14 % 10 = 1 + 4 = 5.
    /// </summary>
    private static int ConvertInt(int i) => i / 5 + 2 * i % 10;
  }
}
