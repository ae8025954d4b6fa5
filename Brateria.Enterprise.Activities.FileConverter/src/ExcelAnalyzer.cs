/*
 * Reports whether a text occurs in any cell value of any worksheet in an Excel workbook loaded
 * from disk with Aspose.Cells, returning at the first sheet with a match.
 */
namespace Brateria.Enterprise.Activities.FileConverter
{
    using Aspose.Cells;

    /// <summary>
    /// Class for analyze the excel files.
    /// </summary>
    public class ExcelAnalyzer
    {
        /// <summary>
        /// Text exists
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="text">Text</param>
        /// <returns>True or False</returns>
        public bool TextExists(string fileName, string text)
        {
            // Null or empty input counts as not found, and no workbook is opened.
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(text))
            {
                return false;
            }

            Workbook workbook = new Workbook(fileName);
            foreach (Worksheet sheet in workbook.Worksheets)
            {
                // Plain substring search in cell values rather than formulas, so "abc" matches a
                // cell holding "xabcx".
                FindOptions findOptions = new FindOptions
                {
                    RegexKey = false,
                    LookInType = LookInType.Values,
                    LookAtType = LookAtType.Contains,
                };

                Cell findCell = null;
                if (sheet.Cells.Find(text, findCell, findOptions) != null)
                {
                    return true;
                }
            }

            // Also reached for a workbook with no worksheets.
            return false;
        }
    }
}
