/*
 * Defines a named classifier that predicts for a prepared document and retrains from reviewed
 * history and latest feedback.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.ContentMatching;

public interface ILexicalClassifier
{
    string Name { get; }
    LexicalPrediction Predict(PreparedDocument document);
    void Train(IReadOnlyList<PreparedDocument> reviewedHistory, IReadOnlyList<PreparedDocument> latestFeedback);
}
