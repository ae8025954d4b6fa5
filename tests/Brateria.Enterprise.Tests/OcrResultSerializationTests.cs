/*
 * Round-trips an OcrResult with one page and one word through the compact serializer with type
 * names on objects. The test checks that the file name, the word and its coordinates survive.
 */
using Brateria.Enterprise.Common.Json;
using Brateria.Enterprise.Common.Structures;
using Newtonsoft.Json;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class OcrResultSerializationTests
{
    [Fact]
    public void CompactJsonKeepsPagesWordsAndCoordinates()
    {
        var result = new OcrResult { MediaFileName = "scan.pdf", ProfileId = Guid.NewGuid() };
        var page = new OcrPage(OcrPage.OcrPageTypes.FoxitExistingText) { PageIndex = 0 };
        page.Words.Add(new OcrWord { PageIndex = 0, Text = "Factuur", Left = 0.1, Top = 0.2, Width = 0.3, Height = 0.05 });
        result.Pages.Add(page);

        var writer = new StringWriter();
        BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Objects).Serialize(writer, result);
        // With TypeNameHandling.Objects, the JSON names the OcrResult type.
        Assert.Contains("\"OcrResult\"", writer.ToString());

        var back = (OcrResult)BrateriaJsonSerializer.CreateCompact(TypeNameHandling.Objects)
            .Deserialize(new StringReader(writer.ToString()), typeof(OcrResult))!;
        var word = Assert.Single(Assert.Single(back.Pages).Words);
        Assert.Equal("scan.pdf", back.MediaFileName);
        Assert.Equal("Factuur", word.Text);
        Assert.Equal(0.1, word.Left, 6);
        // Bottom is derived as Top + Height, 0.2 + 0.05 = 0.25. It is compared to 6 decimals
        // because the double sum is not exactly 0.25.
        Assert.Equal(0.25, word.Bottom, 6);
    }
}
