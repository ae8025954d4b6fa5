using System;

namespace Brateria.Enterprise.ClassifierModel
{
    /// <summary>
    /// The legacy BERT text classifier instance handed out by TextClassifierManager. It keeps the
    /// options it was made with; classification itself runs through the ONNX classifier
    /// (Settings.BertOnnx), which has replaced it.
    /// </summary>
    public class TextClassifierBert : IDisposable
    {
        public TextClassifierBert(TextClassifierOptions options)
        {
            Options = options ?? new TextClassifierOptions();
        }

        public TextClassifierOptions Options { get; }

        public void Dispose()
        {
        }
    }
}
