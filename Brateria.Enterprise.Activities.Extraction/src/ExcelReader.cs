/*
 * Reads every worksheet of a spreadsheet file, joins its non-blank text cells into one string per
 * sheet and runs the extraction patterns over that string with the inherited ProcessRegex. Each
 * sheet becomes a text page in the OcrResult, and each matched line becomes an Alternative tied to
 * the file and sheet index. With stopOnFirst, the search ends at the first sheet that yields
 * matches.
 */
using Aspose.Cells;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;

namespace Brateria.Enterprise.Activities.Extraction;

public class ExcelReader : BaseTextReader
{
      /// <summary>
      /// Returns (null, null) for a missing file name; otherwise the alternatives, null when
      /// nothing matched, plus the pages, except after an early stop, where null replaces the
      /// pages.
      /// </summary>
      public override (List<IAlternative>, OcrResult) SearchRegex(string fileName, List<IExtractionPattern> patterns, Region region, bool ignoreEmptyAlternatives, bool stopOnFirst)
      {
            List<IAlternative>  alternatives = new List<IAlternative>();
            var result                       = new OcrResult();

            if (string.IsNullOrEmpty(fileName)) return (null, null);

            Workbook currentWorkbook = new Workbook(fileName);
            int      count           = 0;


            if (currentWorkbook is not null)
            {
                  foreach (Worksheet worksheet in currentWorkbook.Worksheets)
                  {
                        var          currentCells = worksheet.Cells;
                        StringBuilder  content    = new StringBuilder();

                        foreach (Cell c in currentCells)
                        {
                              // An XlsMaxRowCount of 0 or less means no row limit; otherwise
                              // scanning this sheet ends at the first cell whose zero-based Row
                              // exceeds it, e.g. with 10, a cell in row 11 stops the loop.
                              if (region.XlsMaxRowCount > 0 && c.Row > region.XlsMaxRowCount)
                              {
                                    break;
                              }

                              if (c.Type == Aspose.Cells.CellValueType.IsString && !string.IsNullOrWhiteSpace(c.GetStringValue()))
                              {
                                    // Cells are joined with a "  §  " separator, so cells "Nr" and
                                    // "42" give "Nr  §  42  §  ", keeping values apart for the
                                    // patterns.
                                    content.Append(c.GetStringValue() + "  §  ");
                              }
                        }

                        // A page is added for every sheet, even one with no text; PageIndex counts
                        // sheets from 0 here, while alternatives use worksheet.Index.
                        result.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.TextSource)
                        {
                              PageIndex = count,
                              PlainText = content.ToString()
                        });

                        if (!string.IsNullOrEmpty(content.ToString()))
                        {
                              // No OcrLine or region is passed, since the joined sheet text
                              // carries no positions.
                              var textResults = ProcessRegex(patterns, content.ToString(), ignoreEmptyAlternatives, null, null, stopOnFirst);
                              
                              if (textResults is not null && textResults.Count > 0)
                              {
                                    textResults.ForEach(p =>
                                    {
                                          alternatives.Add(new Alternative()
                                          {
                                                FileNameFull = fileName,
                                                PageIndex    = worksheet.Index,
                                                Value        = p.Text,
                                                Confidence   = 100 + p.BaseWeight,
                                          });
                                    });

                                    if (stopOnFirst)
                                    {
                                          return (alternatives, null);
                                    }
                              }
                        }

                        count++;
                  }
            }

            if (alternatives.Any() == false) alternatives = null;

            return (alternatives, result);
      }
}
