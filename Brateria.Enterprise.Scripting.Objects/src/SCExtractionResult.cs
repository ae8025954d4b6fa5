/*
 * Wraps a field's extraction result so scripts can read its validation state and manage its
 * alternatives. The wrapped result must be supplied, through Initialize or the internal field,
 * before anything else is used. Alternatives that are added, inserted or set inherit properties
 * from the result. The value setters work on the first alternative and refuse to run when there
 * are several, unless told to reset. MergeAlternatives folds the OCR zones of several alternatives
 * into the first of them, which ends up holding one word that spans them all.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Scripting.Objects
{
    public class SCExtractionResult
    {
        internal IExtractionResult ExtractionResult;

        /// <summary>
        /// An argument that is not an IExtractionResult leaves the field null, so later calls
        /// throw.
        /// </summary>
        public void Initialize(object o)
        {
            ExtractionResult = o as IExtractionResult;
        }

        /// <summary>
        /// Each read builds a new snapshot of wrappers. Alternatives added later do not appear in
        /// an old snapshot, but property edits made through a wrapper reach the shared alternative.
        /// </summary>
        public IReadOnlyCollection<SCAlternative> Alternatives => ExtractionResult.Alternatives.Select(p => new SCAlternative() { Alternative = p }).ToList().AsReadOnly();

        /// <summary>
        /// A null alternative is ignored. Otherwise the alternative is appended first and then
        /// inherits properties from this result.
        /// </summary>
        public void AddAlternative(SCAlternative alternative)
        {
            if (alternative != null)
            {
                ExtractionResult.Alternatives.Add(alternative.Alternative);
                alternative.Alternative.InheritPropertiesFromResult(ExtractionResult);
            }
        }

        /// <summary>
        /// Works like AddAlternative but at a given position. The index goes straight to the list's
        /// Insert, so that method's range rules apply.
        /// </summary>
        public void InsertAlternative(SCAlternative alternative, int index)
        {
            if (alternative != null)
            {
                ExtractionResult.Alternatives.Insert(index, alternative.Alternative);
                alternative.Alternative.InheritPropertiesFromResult(ExtractionResult);
            }
        }

        /// <summary>
        /// Removing the last alternative puts a new blank Alternative in its place, so the list is
        /// not left empty. For example, removing index 0 from a one-item list leaves one fresh
        /// alternative.
        /// </summary>
        public void RemoveAlternative(int index)
        {
            ExtractionResult.Alternatives.RemoveAt(index);
            if (!ExtractionResult.Alternatives.Any())
            {
                ExtractionResult.Alternatives.Add(new Alternative());
            }
        }

        /// <summary>
        /// With the default addDummy, the replacement alternative inherits the result's properties
        /// before Clear runs, and the list ends with exactly that one item. With false, the list is
        /// left empty; the non-reset path of SetValue handles that case by adding an alternative.
        /// </summary>
        public void ClearAlternatives(bool addDummy = true)
        {
            if (addDummy)
            {
                var alt = new Alternative();
                alt.InheritPropertiesFromResult(ExtractionResult);
                ExtractionResult.Alternatives.Clear();
                ExtractionResult.Alternatives.Add(alt);
            }
            else
            {
                ExtractionResult.Alternatives.Clear();
            }
        }

        public string ErrDescription => ExtractionResult.ErrDescription;

        public SCExtractionField ExtractionField => new SCExtractionField() { ExtractionField = ExtractionResult.ExtractionField };

        public bool IsExtractionError => ExtractionResult.IsExtractionError;

        public bool IsValidationConfirmed { get => ExtractionResult.IsValidationConfirmed; set => ExtractionResult.IsValidationConfirmed = value; }

        public bool IsValidationAssignable { get => ExtractionResult.IsValidationAssignable; set => ExtractionResult.IsValidationAssignable = value; }

        public bool IsValidationForced => ExtractionResult.IsValidationForced;

        public bool IsValidationAlwaysValid => ExtractionResult.IsValidationAlwaysValid;

        public bool IsValidationModified { get => ExtractionResult.IsValidationModified; set => ExtractionResult.IsValidationModified = value; }

        public bool IsValidationValid => ExtractionResult.IsValidationValid;

        public bool IsValidationFieldRequired => ExtractionResult.IsValidationFieldRequired;

        public bool IsValidationFieldIgnored { get => ExtractionResult.IsValidationFieldIgnored; set => ExtractionResult.IsValidationFieldIgnored = value; }

        public bool IsValidationFieldRefreshRequired { get => ExtractionResult.IsValidationFieldRefreshRequired; set => ExtractionResult.IsValidationFieldRefreshRequired = value; }

        public int ValidationMinConfidenceUpper { get => ExtractionResult.ValidationMinConfidenceUpper; set => ExtractionResult.ValidationMinConfidenceUpper = value; }

        public int ValidationMinConfidenceLower { get => ExtractionResult.ValidationMinConfidenceLower; set => ExtractionResult.ValidationMinConfidenceLower = value; }

        public string Value => ExtractionResult.Value;

        public string DisplayValue => ExtractionResult.DisplayValue;

        /// <summary>
        /// The value counts as true unless it is null, blank, exactly "0" or exactly
        /// bool.FalseString ("False"). The checks are case-sensitive, so "false" or "0.0" count as
        /// true.
        /// </summary>
        public bool BoolValue => !string.IsNullOrWhiteSpace(ExtractionResult.Value) && !ExtractionResult.Value.Equals("0") && !ExtractionResult.Value.Equals(bool.FalseString);

        /// <summary>
        /// Sets the value to the first alternative
        /// </summary>
        /// <param name="value">The string value to be set to the Value property</param>
        /// <param name="resetAlternatives">Deletes the other alternatives before assigning to the first alternative</param>
        /// <param name="clearZones">Removes the zone locator</param>
        /// <param name="isModified">Sets the modified flag</param>
        /// <param name="isValid">Sets the isRuleValid flag</param>
        /// <param name="displayValue">Sets the display value (will use string value if empty)</param>
        /// <example>
        /// This sample shows how to call the <see cref="SetValue"/> method.
        /// <code>
        /// if(FieldEarlyPayment.IsValidationValid && fieldPayment.BoolValue)
        ///	{			
        ///		UpdateFieldPayment(CurrentVoucher);
        ///	}
        ///	
        ///	void UpdateFieldPayment(CustomVoucher voucher)
        ///	{
        ///		foreach(CustomVoucherPart part in voucher.Parts)
        ///		{
        ///			if(part.EarlyPaymentPercentage > 0)
        ///			{
        ///				fieldPaymentAmount.SetValue(part.EarlyPaymentAmount.ToString("0.00", new CultureInfo("sv-SE")));
        ///				return;
        ///			}
        ///		}
        ///	}
        /// </code>
        /// </example>
        public void SetValue(string value, bool resetAlternatives = false, bool clearZones = false, bool isModified = false, bool isValid = true, string displayValue = "")
        {
            // The reset path assigns the value through the result's own Value setter, then sets
            // the display value on whatever alternative is first. First throws if the list is
            // empty at that point.
            if (resetAlternatives)
            {
                ExtractionResult.Value = value;
                ExtractionResult.Alternatives.First().DisplayValue = displayValue;
            }
            else
            {
                // Without a reset, more than one alternative is an error. An empty list gets one
                // inheriting alternative, so the value always lands on a single first alternative.
                if (ExtractionResult.Alternatives.Count > 1)
                {
                    throw new ScriptException("SetValue cannot be used when field contains multiple alternatives.");
                }

                if (!ExtractionResult.Alternatives.Any())
                {
                    var a = new Alternative();
                    a.InheritPropertiesFromResult(ExtractionResult);
                    ExtractionResult.Alternatives.Add(a);
                }
                ExtractionResult.Alternatives.First().Value = value;
                // displayValue defaults to an empty string, so a call that omits it overwrites any
                // earlier display value with empty.
                ExtractionResult.Alternatives.First().DisplayValue = displayValue;
            }

            if (clearZones)
            {
                ExtractionResult.Alternatives.First().Line = null;
            }

            // A false isValid marks every alternative rule-invalid. A true one only updates
            // alternatives that already hold a rule result, so untested ones stay null. For
            // example, null, false, true with isValid true ends as null, true, true.
            foreach (var alt in ExtractionResult.Alternatives.Where(p => !isValid || p.IsValidationRuleValid.HasValue))
            {
                alt.IsValidationRuleValid = isValid;
            }

            // Every alternative gets the flag, so the default false clears a modified flag that
            // was set earlier.
            foreach (var alt in ExtractionResult.Alternatives)
            {
                alt.IsValidationModified = isModified;
            }
        }

        /// <summary>
        /// Sets the value to the first alternative
        /// </summary>
        /// <param name="alternative">The alternative to replace the first alternative with</param>
        /// <param name="resetAlternatives">Deletes the other alternatives before assigning to the first alternative</param>
        /// <param name="clearZones">Removes the zone locator</param>
        /// <param name="isModified">Sets the modified flag</param>
        /// <param name="isValid">Sets the isRuleValid flag</param>
        /// <example>
        /// This sample shows how to call the <see cref="SetAlternative"/> method.
        /// <code>
        /// if(FieldPersonNo.IsValidationValid)
        /// {
        ///     CustomPerson person = Products.SelectPeople().Find(p => p.PersonNo == FieldPersonNo.Value);
        ///     if (person != null)
        ///     {
        ///         FieldPersonNo.SetAlternative(ScriptAlternativeProducts.GetAlternative(person, 100));
        /// 	}
        /// }
        /// </code>
        /// </example>
        public void SetAlternative(SCAlternative alternative, bool resetAlternatives = false, bool clearZones = false, bool isModified = false, bool isValid = true)
        {
            // A null alternative throws here, whereas AddAlternative and InsertAlternative ignore
            // it.
            if (alternative == null)
            {
                throw new ScriptException("SetAlternative : alternative cannot be null");
            }

            alternative.Alternative.InheritPropertiesFromResult(ExtractionResult);
            if (resetAlternatives)
            {
                ExtractionResult.Alternatives.Clear();
                ExtractionResult.Alternatives.Add(alternative.Alternative);
            }
            else
            {
                // This is the same single-alternative rule as SetValue. On an empty list, the
                // alternative is added and then written into slot 0 again, which still leaves one
                // entry.
                if (ExtractionResult.Alternatives.Count > 1)
                {
                    throw new ScriptException("SetAlternative cannot be used when field contains multiple alternatives.");
                }

                if (!ExtractionResult.Alternatives.Any())
                {
                    ExtractionResult.Alternatives.Add(alternative.Alternative);
                }
                ExtractionResult.Alternatives[0] =  alternative.Alternative;

                // Zones are cleared only on this non-reset path, so clearZones has no effect when
                // resetAlternatives is true.
                if (clearZones)
                {
                    ExtractionResult.Alternatives.First().Line = null;
                }
            }

            // Unlike SetValue, a false isValid leaves null rule results untouched here.
            foreach(var alt in ExtractionResult.Alternatives.Where(p => p.IsValidationRuleValid.HasValue))
            {
                alt.IsValidationRuleValid = isValid;
            }

            foreach (var alt in ExtractionResult.Alternatives)
            {
                alt.IsValidationModified = isModified;
            }
        }

        /// <summary>
        /// Merges alternatives into a new alternative
        /// </summary>
        /// <param name="alternatives">The alternatives to be merged</param>
        /// <returns>The merged alternative</returns>
        /// <example>
        /// This sample shows how to call the <see cref="MergeAlternatives"/> method.
        /// <code>
        /// autoAddressStreet.MergeAlternatives(new List&lt;ScriptAlternative&gt;() { autoAddressStreet.SplitAlternative(0, "Street") });
        /// </code>
        /// </example>
        public SCAlternative MergeAlternatives(List<SCAlternative> alternatives)
        {
            // Only alternatives with an OCR line take part. The list holds the wrapped objects
            // themselves, and the first of them becomes the merge target and is edited in place.
            var alts = alternatives.Where(p => p.Alternative.Line != null).Select(p => p.Alternative).ToList();

            if (alts.Any(p => p.MediaIndex != alts[0].MediaIndex || p.PageIndex != alts[0].PageIndex))
            {
                throw new Exception("MergeAlternatives requires all alternatives to belong to the same medium and page");
            }

            // These four values form the bounding box. For example, lines spanning left 10–50 and
            // 60–90, with tops 5 and 8 and bottoms 20 and 25, give left 10, right 90, top 5 and
            // bottom 25.
            var minLeft = alts.Min(p => p.Line.Left);
            var minTop = alts.Min(p => p.Line.Top);
            var maxRight = alts.Max(p => p.Line.Right);
            var maxBottom = alts.Max(p => p.Line.Bottom);

            var mergedAlt = alts.First();

            // If any line differs in top or bottom edge, the target gets
            // ForcePreventZoneRemovalShrink. In the example above the tops are 5 and 8, so the
            // flag is set.
            if (alts.Any(p => p.Line.Top != minTop || p.Line.Bottom != maxBottom))
            {
                mergedAlt.ForcePreventZoneRemovalShrink = true;
            }

            var mergedWords = new List<OcrWord>();

            foreach (var alt in alts)
            {
                foreach (var w in alt.Line.Words)
                {
                    // Each word is taken once. A word is skipped if it is the same object as one
                    // already taken, or has the same left, right and top, so overlapping zones do
                    // not repeat text.
                    if (!mergedWords.Contains(w) && !mergedWords.Any(p => p.Left == w.Left && p.Right == w.Right && p.Top == w.Top))
                    {
                        mergedWords.Add(w);
                    }
                }

            }

            // Words are sorted by top and then by left before joining with spaces. For example, a
            // word at left 60 and one at left 10 on the same top come out as the left 10 word
            // first.
            mergedWords = mergedWords.OrderBy(p => p.Top).ThenBy(p => p.Left).ToList();

            var mergedText = string.Join(" ", mergedWords.Select(p => p.Text));

            // The single replacement word covers the bounding box; in the example it is 90 − 10 =
            // 80 wide and 25 − 5 = 20 high.
            var newWord = new OcrWord()
            {
                Top = minTop,
                Left = minLeft,
                Width = maxRight - minLeft,
                Height = maxBottom - minTop,
                Confidence = 100,
                PageIndex = mergedAlt.PageIndex,
                Text = mergedText
            };

            // The target's line now holds only the new word, and its Value becomes the joined
            // text. The lines of the other alternatives are left as they were.
            mergedAlt.Line.Words.Clear();
            mergedAlt.Line.Words.Add(newWord);
            mergedAlt.Value = mergedText;

            // Returns the caller's own wrapper for the target rather than a new one.
            return alternatives.First(p => p.Alternative == mergedAlt);
        }
    }
}
