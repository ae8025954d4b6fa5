/*
 * Wraps a Medium so scripts can read its file name, toggle processing flags and prune its
 * validation pages and recognition results. Getters, setters and methods act on the wrapped Medium
 * directly, so it must be assigned from inside the assembly first, as SCDocument.Media does. Some
 * list properties return live lists and others fresh copies, which decides whether script edits
 * reach the medium.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects
{
    public sealed class SCMedium
    {
        internal Medium Medium { get; set; }
        public SCMedium()
        {
        }

        public String FileName {get{return Medium.FileName;}}
        public bool IsGenerated { get { return Medium.IsGenerated; } set { Medium.IsGenerated = value; } }
        public Int32 PageCount { get { return Medium.PageCount; } set { Medium.PageCount = value; } }
        public bool IsPreventPdfGeneration { get { return Medium.IsPreventPdfGeneration; } set { Medium.IsPreventPdfGeneration = value; } }
        /// <summary>
        /// A null flag on the medium reads as false; the setter always stores a concrete value.
        /// </summary>
        public bool IsForceStandardTextExtraction { get { return Medium.IsForceStandardTextExtraction ?? false; } set { Medium.IsForceStandardTextExtraction = value; } }
        public bool IsForceHighQualityValidationImages { get { return Medium.IsForceHighQualityValidationImages; } set { Medium.IsForceHighQualityValidationImages = value; } }
        /// <summary>
        /// Builds a new list on each read, so editing it does not change the medium's validation
        /// pages.
        /// </summary>
        public List<string> ValidationFileNames { get { return Medium.ValidationPages.Select(p => p.FileName).ToList(); } }
        public void ClearValidationImages()
        {
            Medium.ValidationPages.Clear();
        }
        /// <summary>
        /// Each read wraps every OCR result in a new SCOcrResult inside a new read-only list.
        /// </summary>
        public IReadOnlyCollection<SCOcrResult> OcrResults { get { return Medium.OcrResults.Select(p => new SCOcrResult() { OcrResult = p }).ToList().AsReadOnly(); } }
        /// <summary>
        /// Returns the live list when there is one; when it is null a new empty list is returned
        /// and not stored, so additions to it are lost.
        /// </summary>
        public List<Int32> RemovedPages { get { return Medium.RemovedPages ?? new List<Int32>();} }
        /// <summary>
        /// Does nothing for a null or empty list; otherwise every page of every OCR result receives
        /// the zones' OcrLine values, rebuilt as a new list for each page.
        /// </summary>
        public void RemoveRecognitionZones(List<SCZone> zonesToRemove)
        {
            if (zonesToRemove == null || !zonesToRemove.Any())
                return;
            foreach (var ocrResult in Medium.OcrResults)
            {
                foreach (var ocrPage in ocrResult.Pages)
                {
                    ocrPage.RemoveZones(zonesToRemove.Select(p => p.OcrLine).ToList());
                }
            }
        }
        public void ClearRecognitionResults()
        {
            Medium.OcrResults.Clear();
        }

        public void RemoveRecognitionResult(Int32 index)
        {
            Medium.OcrResults.RemoveAt(index);
        }
       
    }

}
