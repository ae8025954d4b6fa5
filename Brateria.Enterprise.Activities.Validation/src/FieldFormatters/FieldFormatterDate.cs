/*
 * Normalises a free-text date into a fixed output format. FormatValue can first rewrite the
 * lowercased input using a semicolon-separated dictionary file, then strips delimiters, zero-pads
 * one-character parts and keeps only the digits. It tries each format in DateFormatsList to build
 * candidate dates, drops those outside MinYear..MaxYear, and lets AmbiguousDateLogic choose among
 * the rest relative to the current time. The dictionary is found by id through the static
 * GetDatabase event when a handler is attached, otherwise through DatabasesCollection, and all
 * settings round-trip through SaveToXml and LoadFromXml.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Globalization;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;

using Brateria.Enterprise.Common.Interfaces;

using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.IO;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;

namespace Brateria.Enterprise.Activities.Validation.Settings.FieldFormatters
{
    [Serializable]
    public class FieldFormatterDate : FieldFormatterBase
    {
        /// <summary>
        /// When at least one handler is attached it replaces DatabasesCollection as the source of
        /// dictionaries; as with any value-returning delegate, only the last handler's result is
        /// used.
        /// </summary>
        public static event Func<Guid, IDatabase> GetDatabase;
        private Guid _dictionaryId;

        public FieldFormatterDate()
            : base()
        {
           
            // A new formatter starts with one day-month-four-digit-year format, a 1900–2100 year
            // window, two-digit years 40–99 mapped to the 1900s and 00–39 to the 2000s, and
            // dd/MM/yyyy output.
            DateFormatsList = new List<DateFormats>()
            {
                {DateFormats.DdMmYyyy}
            };
           
            this.MinYear = 1900;
            this.MaxYear = 2100;
            this.RoundUpYear = 40;
            this.OutputFormat = "dd/MM/yyyy";
        }

        public override FieldFormatterTypes FieldFormatterType
        {
            get { return FieldFormatterTypes.Date; }
        }

        public AmbiguousDateLogic AmbiguousDateLogic { get; set; }

        public List<DateFormats> DateFormatsList { get; set; }

        public int RoundUpYear { get; set; }

        public int MinYear { get; set; }

        public int MaxYear { get; set; }


        public string OutputFormat { get; set; }

        /// <summary>
        /// The setter ignores Guid.Empty, so the id can be cleared only through Dictionary = null;
        /// an empty id passed here, by LoadFromXml or by ReplaceDictionaryId, leaves the current id
        /// in place.
        /// </summary>
        public Guid DictionaryId
        {
            get
            {
                return _dictionaryId;
            }
            set
            {
                if (!value.Equals(Guid.Empty))
                {
                    _dictionaryId = value;
                }
            }
        }

        /// <summary>
        /// Resolved on every read rather than cached, so each access performs a lookup; a database
        /// that resolves but is not a Dictionary yields null.
        /// </summary>
        public Dictionary Dictionary
        {
            get
            {
                if (_dictionaryId.Equals(Guid.Empty))
                {
                    // Return null if no Guid has been set
                    return null;
                }

                if (GetDatabase != null)
                {
                    return GetDatabase(_dictionaryId) as Dictionary;
                }
                else
                {
                    return DatabasesCollection.GetItem(_dictionaryId) as Dictionary;
                }
            }
            set
            {
                if (value == null)
                {
                    _dictionaryId = Guid.Empty;
                    return;
                }
                _dictionaryId = value.Id;
            }
        }

        public bool ContainsDictionaryId(Guid id)
        {
            if (this.DictionaryId.Equals(id))
            {
                return true;
            }

            return false;
        }

        public void ReplaceDictionaryId(Guid oldId, Guid newId)
        {
            if (this.DictionaryId.Equals(oldId))
            {
                this.DictionaryId = newId;
            }
        }
        
        public override string FormatValue(string value, Action<string> logMsg, Action<string> logInfo, CancellationToken ct, SrcApplications source = SrcApplications.Other)
        {
            // Blank input yields an empty string without error, so Execute treats it as
            // successfully formatted.
            if (String.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            if (this.Dictionary != null)
            {
                // Make dictionary case insensitive
                value = value.ToLower();

                string[] lines = null;

                // Makes up to five read attempts, sleeping one second between them. Only the
                // HResult checked below is retried; any other error, and the fifth failure, are
                // rethrown, so lines is never null once the loop exits.
                int i = 0; // While to try and handle IO file locks
                while (i < 5) // 5s
                {
                    try
                    {
                        // The dictionary's connection string is resolved as a path relative to
                        // this formatter's project.
                        string filepath = ProjectsCollection.ParseRelativePath(Dictionary.ConnectionString, ProjectId);
                        lines = EncodingTextFileHelper.ReadAllLines(filepath);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (ex.HResult == -2147024864)
                        {
                            //File in use
                            i++;
                            if (i < 5)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            else
                            {
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }

                }

                string[] separator = new string[] { ";" };

                // Update input string with dictionary values (Equals search - lower case)
                foreach (string line in lines)
                {
                    // Lines with fewer than two non-empty parts are skipped, and parts beyond the
                    // second are ignored. Rules apply in file order to the already rewritten
                    // value, so an earlier replacement can feed a later one.
                    string[] parts = line.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    // First term is search text, second term is replacement
                    value = value.Replace(parts[0].ToLower(), parts[1].ToLower());
                }

            }

            // Remove possible delimiters
            string[] delimiters = new string[] { ".", "-", "/", " " };

            // Example with a dictionary line jan;01: "5 Jan 2020" is lowercased and becomes "5 01
            // 2020", splits into 5, 01 and 2020, pads to 05012020, and parses under DdMmYyyy as 5
            // January 2020.
            string[] split = value.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

            // Pad up single char entries with leading zeros
            string zeroPadded = "";
            // Padding each part before the parts are joined turns "5.3.2020" into 05032020 rather
            // than 532020, which no fixed-width pattern would accept. Any non-digit characters
            // that remain, such as unreplaced month names, are dropped afterwards.
            foreach (var text in split)
            {
                if (text.Length == 1)
                {
                    zeroPadded += "0" + text; // If number is single char, add lead 0
                }
                else
                {
                    zeroPadded += text;
                }
            }

            // Get only numerical values
            var resultString = String.Join("", zeroPadded.Where(char.IsDigit));

            // Work our what possible dates we can get from the string
            DateTime dt;

            // Look for any match from the possible formats
            var possibleFormats = new List<DateTime>();

            // Each selected format is tried in list order and each success adds one candidate, so
            // the order of DateFormatsList settles FirstValidInList and any distance ties in the
            // nearest-date rules.
            foreach (var format in DateFormatsList)
            {
                switch (format)
                {
                    case DateFormats.DdMmYy:
                        if (DateTime.TryParseExact(resultString, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            // TryParseExact accepted exactly six digits, so the last two are the
                            // year. The century comes from RoundUpYear, not from the culture's
                            // two-digit-year rule: with RoundUpYear 40, 120345 gives 12 March 1945
                            // and 120325 gives 12 March 2025.
                            int shortYear = int.Parse(resultString.Substring(4));

                            // Check if also possible with round up
                            if (shortYear >= this.RoundUpYear)
                            {
                                possibleFormats.Add(new DateTime(1900 + shortYear, dt.Month, dt.Day));
                            }
                            else
                            {
                                possibleFormats.Add(new DateTime(2000 + shortYear, dt.Month, dt.Day));
                            }
                        }
                        break;
                    case DateFormats.DdMmYyyy:
                        if (DateTime.TryParseExact(resultString, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            possibleFormats.Add(dt);
                        }
                        break;

                    case DateFormats.MmDdYy:
                        if (DateTime.TryParseExact(resultString, "MMddyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            int shortYear = int.Parse(resultString.Substring(4));

                            // Check if also possible with round up
                            if (shortYear >= this.RoundUpYear)
                            {
                                possibleFormats.Add(new DateTime(1900 + shortYear, dt.Month, dt.Day));
                            }
                            else
                            {
                                possibleFormats.Add(new DateTime(2000 + shortYear, dt.Month, dt.Day));
                            }
                        }
                        break;
                    case DateFormats.MmDdYyyy:
                        if (DateTime.TryParseExact(resultString, "MMddyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            possibleFormats.Add(dt);
                        }
                        break;


                    case DateFormats.YyDdMm:
                        if (DateTime.TryParseExact(resultString, "yyddMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            // In the year-first short formats the first two digits are the year,
                            // and the same RoundUpYear century rule applies.
                            int shortYear = int.Parse(resultString.Substring(0, 2));

                            if (shortYear >= this.RoundUpYear)
                            {
                                possibleFormats.Add(new DateTime(1900 + shortYear, dt.Month, dt.Day));
                            }
                            else
                            {
                                possibleFormats.Add(new DateTime(2000 + shortYear, dt.Month, dt.Day));
                            }
                        }
                        break;

                    case DateFormats.YyyyDdMm:
                        if (DateTime.TryParseExact(resultString, "yyyyddMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            possibleFormats.Add(dt);
                        }
                        break;

                    case DateFormats.YyMmDd:
                        if (DateTime.TryParseExact(resultString, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            int shortYear = int.Parse(resultString.Substring(0, 2));

                            if (shortYear >= this.RoundUpYear)
                            {
                                possibleFormats.Add(new DateTime(1900 + shortYear, dt.Month, dt.Day));
                            }
                            else
                            {
                                possibleFormats.Add(new DateTime(2000 + shortYear, dt.Month, dt.Day));
                            }
                        }
                        break;

                    case DateFormats.YyyyMmDd:
                        if (DateTime.TryParseExact(resultString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                        {
                            possibleFormats.Add(dt);
                        }
                        break;

                    default:
                        // A DateFormats value with no case here aborts formatting; Execute records
                        // the message as the alternative's error.
                        throw new Exception("Unhandled date format: " + format.ToString());
                }
            }

            // Remove all that lie outside of min/max range
            possibleFormats.RemoveAll(p => p.Year > this.MaxYear || p.Year < this.MinYear);

            // Candidates outside MinYear..MaxYear have just been removed, so input that parses can
            // still end up with none. Example: with DdMmYyyy and MmDdYyyy selected, 03042020 gives
            // 3 April and 4 March 2020, and the logic below picks one, comparing against this
            // single captured instant.
            DateTime dtNow = DateTime.Now;

            if (possibleFormats.Any())
            {
                switch (this.AmbiguousDateLogic)
                {
                    // Takes the candidate from the earliest format in DateFormatsList that
                    // matched.
                    case AmbiguousDateLogic.FirstValidInList:
                        value= possibleFormats.First().ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    case AmbiguousDateLogic.NearestValidDateInFuture:

                        // Only dates strictly after now qualify; if none do, the first candidate
                        // in list order is used instead.
                        List<DateTime> inFuture = possibleFormats.Where(p => p > dtNow).ToList();
                        if (inFuture.Any())
                        {

                            long minDuration = inFuture.Min(p => (p - dtNow).Ticks);

                            var closest = inFuture.First(p => (p - dtNow).Ticks == minDuration);
                            value = closest.ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            value = possibleFormats.First().ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;

                    case AmbiguousDateLogic.NearestValidDateInPast:

                        // Mirrors the future rule: only dates strictly before now qualify, with
                        // the same fallback to the first candidate.
                        List<DateTime> inPast = possibleFormats.Where(p => p < dtNow).ToList();
                        if (inPast.Any())
                        {

                            long minDuration = inPast.Min(p => (dtNow - p).Ticks);

                            var closest = inPast.First(p => (dtNow - p).Ticks == minDuration);
                            value = closest.ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            value = possibleFormats.First().ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                     case AmbiguousDateLogic.NearestValidFromToday:

                        // Uses the absolute distance on either side of now; equal distances
                        // resolve to the candidate produced first.
                        long minDur = possibleFormats.Min(p => Math.Abs((dtNow - p).Ticks));

                        var closes = possibleFormats.First(p => Math.Abs((dtNow - p).Ticks) == minDur);
                        value = closes.ToString(this.OutputFormat, System.Globalization.CultureInfo.InvariantCulture);


                        break;
                    default:
                        throw new Exception("Unhandled AmbiguousDateLogic: " + this.AmbiguousDateLogic.ToString());
                }
            }
            else
            {
                // Reached only when nothing parsed or every candidate fell outside the year range.
                // The message carries the value after any dictionary rewriting, and Execute stores
                // it as the alternative's error.
                if (!possibleFormats.Any())
                {
                    throw new Exception("Value cannot be matched to any of the defined formats: " + value);
                }
            }

            
            return value;
        }


        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement xnMain = base.SaveToXml(xml);

            XmlElement xn;
            xn = xml.CreateElement("DictionaryId");
            xn.InnerText = this.DictionaryId.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("MinYear");
            xn.InnerText = this.MinYear.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("MaxYear");
            xn.InnerText = this.MaxYear.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("RoundUpYear");
            xn.InnerText = this.RoundUpYear.ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("AmbiguousDateLogic");
            // The enum is stored as its numeric value and cast back on load.
            xn.InnerText = ((int)this.AmbiguousDateLogic).ToString();
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("DateFormatsList");
            // The list is written as the numeric values of its entries joined by semicolons, which
            // LoadFromXml splits and casts back.
            xn.InnerText = string.Join(";", this.DateFormatsList.Select(p => (int)p).ToArray());
            xnMain.AppendChild(xn);

            xn = xml.CreateElement("OutputFormat");
            xn.InnerText = this.OutputFormat;
            xnMain.AppendChild(xn);

            return xnMain;
        }

        public override ISettingsObject LoadFromXml(XmlNode xnMain, bool optional)
        {
            base.LoadFromXml(xnMain, optional);
            this.DictionaryId = SettingsLoader.LoadGuid(xnMain, "DictionaryId", optional);
            this.MinYear = SettingsLoader.LoadInteger(xnMain, "MinYear", optional);
            this.MaxYear = SettingsLoader.LoadInteger(xnMain, "MaxYear", optional);
            this.RoundUpYear = SettingsLoader.LoadInteger(xnMain, "RoundUpYear", optional);
            this.AmbiguousDateLogic = (AmbiguousDateLogic)SettingsLoader.LoadInteger(xnMain, "AmbiguousDateLogic", optional);
            this.OutputFormat = SettingsLoader.LoadString(xnMain, "OutputFormat", optional);
            // A missing or empty saved output format falls back to the constructor's default.
            if (String.IsNullOrEmpty(this.OutputFormat))
            {
                this.OutputFormat = "dd/MM/yyyy";
            }

            // Clearing drops the constructor's default DdMmYyyy entry, so a saved empty list loads
            // as empty, and FormatValue then rejects every non-blank value.
            this.DateFormatsList.Clear();
            string[] formats = SettingsLoader.LoadString(xnMain, "DateFormatsList", optional).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string format in formats)
            {
                DateFormatsList.Add((DateFormats)int.Parse(format));
            }

            return this;
        }
        
    }
}
