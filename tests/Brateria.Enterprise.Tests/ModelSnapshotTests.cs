/*
 * Builds a complete model folder on disk and checks how ModelSnapshot loads, verifies and uses it.
 * WriteModel writes each file and records its ModelJson.Hash in manifest.json, and the ONNX model
 * embeds the hash of tfidf.json. The tests then predict on short texts, or alter a file after
 * publishing. Onnx encodes the linear model directly as protobuf bytes.
 */
using System.Text;
using Brateria.Enterprise.SelectionListModel;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ModelSnapshotTests
{
    /// <summary>
    /// A schema 1 model folder as SelectionListBuilder publishes it: tfidf.json over the words "factuur" and "vergunning",
    /// an ONNX linear SVM (features x W, so each word scores its own class), catalog, a certified acceptance policy, weights.
    /// </summary>
    private static string WriteModel()
    {
        var folder = TestPdf.NewFolder();
        // weights.npz holds three arbitrary bytes. Only its hash in the manifest matters here, as
        // the checksum test shows by changing it.
        var files = new Dictionary<string, byte[]>
        {
            ["tfidf.json"] = Encoding.UTF8.GetBytes("""{ "modelId": "m1", "classes": ["invoice", "permit"], "vocabulary": { "factuur": 0, "vergunning": 1 }, "idf": [1.0, 1.0] }"""),
            ["catalog.json"] = Encoding.UTF8.GetBytes("""{ "processes": [ { "processKey": "invoice" }, { "processKey": "permit" } ] }"""),
            ["acceptance.json"] = Encoding.UTF8.GetBytes($$"""
                { "calibrated": true, "certified": true, "reason": "CERTIFIED", "minimumScore": 0.5, "minimumMargin": 0.2,
                  "calibrationDatasetId": "cal", "testDatasetId": "test", "freshTest": true, "accepted": 150, "errors": 0 }
                """),
            ["weights.npz"] = [1, 2, 3],
        };
        // Weights [1, 0, 0, 1] form the 2 × 2 identity, so invoice scores the factuur feature and
        // permit scores the vergunning feature. The model is built after tfidf.json exists so it
        // can carry that file's hash.
        files["model.onnx"] = Onnx.LinearModel(2, [1, 0, 0, 1], "m1", ModelJson.Hash(files["tfidf.json"]));
        foreach (var (name, bytes) in files)
        {
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
        }
        // The manifest is written last and lists the hash of every other file, model.onnx
        // included.
        ModelJson.Write(Path.Combine(folder, "manifest.json"), new ModelManifest
        {
            Schema = 1, ModelId = "m1", VersionId = "v1", PredictionMethod = "svm", TextProfile = "plain", AllowAutomaticAcceptance = true,
            CalibrationDatasetId = "cal", TestDatasetId = "test", Files = files.ToDictionary(f => f.Key, f => ModelJson.Hash(f.Value)),
        });
        return folder;
    }

    [Fact]
    public void APublishedModelFolderLoadsAndAcceptsAClearPrediction()
    {
        using var model = new ModelSnapshot(WriteModel());

        // Only factuur is in the vocabulary, so the features are (x, 0) and the identity gives
        // scores (x, 0). Invoice wins and permit follows, making a two-entry TopThree.
        var prediction = model.Predict("Factuur nummer 12, factuur betaald", true, "plain");

        Assert.Equal(("invoice", "AutoMatch", "CERTIFIED_MATCH"), (prediction.ProcessKey, prediction.DecisionStatus, prediction.Reason));
        Assert.Equal(new[] { "invoice", "permit" }, prediction.TopThree);
    }

    /// <summary>
    /// With factuur and vergunning once each and both idf 1.0, the two features and so the two
    /// scores are equal, and a margin of 0 falls below minimumMargin 0.2. The ocr profile differs
    /// from the manifest's plain. The last text contains no vocabulary word at all.
    /// </summary>
    [Theory]
    [InlineData("factuur vergunning", "plain", "BELOW_ACCEPTANCE_THRESHOLD")]
    [InlineData("factuur", "ocr", "TEXT_PROFILE_MISMATCH")]
    [InlineData("brief zonder bekende woorden", "plain", "NO_USABLE_FEATURES")]
    public void APredictionOutsideThePolicyIsLeftForReview(string text, string textProfile, string reason)
    {
        using var model = new ModelSnapshot(WriteModel());

        var prediction = model.Predict(text, true, textProfile);

        // A prediction left for review names no process. Only the reason tells the cases apart.
        Assert.Equal((null, reason), (prediction.ProcessKey, prediction.Reason));
    }

    [Fact]
    public void AModelFileChangedAfterPublishingIsRefused()
    {
        var folder = WriteModel();
        // The manifest still holds the hash of the original three bytes, so loading must fail on
        // weights.npz.
        File.WriteAllBytes(Path.Combine(folder, "weights.npz"), [9]);

        Assert.Equal("MODEL_CHECKSUM_MISMATCH", Assert.Throws<InvalidDataException>(() => new ModelSnapshot(folder)).Message);
    }

    /// <summary>Writes the ONNX protobuf of scores = features x W (doubles) with the metadata ModelSnapshot checks.</summary>
    private static class Onnx
    {
        public static byte[] LinearModel(int size, double[] weights, string sourceModelId, string tfidfSha256)
        {
            // 4 weights of size 2 give 2 classes. The weights are laid out row by row as a size ×
            // classes matrix.
            var classes = weights.Length / size;
            var w = new MemoryStream();
            // BitConverter writes each double in the machine's byte order.
            foreach (var v in weights) w.Write(BitConverter.GetBytes(v));
            // The graph holds one MatMul node from features and W to scores. W is an initializer
            // with dimensions size and classes and the raw weight bytes. The features input and
            // the scores output are declared with their shapes.
            var graph = Cat(
                Msg(1, Cat(Str(1, "features"), Str(1, "W"), Str(2, "scores"), Str(4, "MatMul"))),
                Str(2, "svm"),
                Msg(5, Cat(Int(1, size), Int(1, classes), Int(2, 11), Str(8, "W"), Bytes(9, w.ToArray()))),
                Msg(11, ValueInfo("features", size)),
                Msg(12, ValueInfo("scores", classes)));
            // The model wraps the graph with a version, an opset entry and two metadata key/value
            // pairs, source_model_id and tfidf_sha256. These tie the file to the model id and to
            // tfidf.json.
            return Cat(Int(1, 7), Msg(8, Cat(Str(1, ""), Int(2, 13))), Msg(7, graph),
                Msg(14, Cat(Str(1, "source_model_id"), Str(2, sourceModelId))),
                Msg(14, Cat(Str(1, "tfidf_sha256"), Str(2, tfidfSha256))));
        }

        /// <summary>
        /// Declares a tensor with two dimensions: the first named N, the second the given column
        /// count.
        /// </summary>
        private static byte[] ValueInfo(string name, int columns) =>
            Cat(Str(1, name), Msg(2, Msg(1, Cat(Int(1, 11), Msg(2, Cat(Msg(1, Str(2, "N")), Msg(1, Int(1, columns))))))));

        /// <summary>
        /// A varint field: the tag is field &lt;&lt; 3 with wire type 0, followed by the value as a
        /// varint.
        /// </summary>
        private static byte[] Int(int field, long value) => Cat(Varint((ulong)(field << 3)), Varint((ulong)value));
        private static byte[] Str(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));
        private static byte[] Msg(int field, byte[] value) => Bytes(field, value);
        /// <summary>
        /// A length-delimited field: tag field &lt;&lt; 3 | 2, the byte length as a varint, then
        /// the bytes themselves. Strings and nested messages are both written this way.
        /// </summary>
        private static byte[] Bytes(int field, byte[] value) => Cat(Varint((ulong)(field << 3 | 2)), Varint((ulong)value.Length), value);
        private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        /// <summary>
        /// A protobuf base-128 varint, low 7 bits first, with the high bit set while more bytes
        /// follow. 300 gives 0xAC 0x02, and the do/while writes 0 as a single 0x00 byte.
        /// </summary>
        private static byte[] Varint(ulong value)
        {
            var bytes = new List<byte>();
            do
            {
                var b = (byte)(value & 0x7f);
                value >>= 7;
                bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
            } while (value != 0);
            return bytes.ToArray();
        }
    }
}
