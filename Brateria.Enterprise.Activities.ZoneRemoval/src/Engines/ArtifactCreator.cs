using Aspose.Pdf;
using Aspose.Pdf.Text;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    /// <summary>
    /// Stamps the fixed text onto every page of the file.
    /// </summary>
    public class ArtifactCreator
    {
        public void MakePathObjectArtifacts(string fileName)
        {
            // Creating an instance of Document
            Document doc = new Document(fileName);
            foreach (Page p in doc.Pages)
            {
                //Creating a Text Fragment
                TextFragment txt = new TextFragment("VERVANGENDE TEKST");
                // Position is in page points from the lower-left corner, so every page gets the
                // text at the same spot whatever its size.
                txt.Position = new Position(100, 700);
                txt.TextState.FontSize = 12;
                txt.TextState.FontStyle = FontStyles.Bold;
                //Adding Text
                p.Paragraphs.Add(txt);
            }
            //Save the updated PDF
            doc.Save(fileName + ".pdf");
        }
    }
}
