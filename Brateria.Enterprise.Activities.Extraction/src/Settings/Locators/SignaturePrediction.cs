using System.Collections.Generic;

namespace Brateria.Enterprise.Common;

// The reply of the external signature service that SignatureLocator polls: one document with its pages and
// the signatures predicted on each. Internal, so that files elsewhere that import both this namespace and
// Aspose.Pdf still mean Aspose's Document and Page.

internal class Document
{
    public List<Page> Pages { get; set; } = new();
}

internal class Page
{
    public int Index { get; set; }

    public List<Prediction> Predictions { get; set; } = new();
}

internal class Prediction
{
    /// <summary>
    /// Left, top, right and bottom of the signature on the page.
    /// </summary>
    public double[] Coordinates { get; set; }

    public double Probability { get; set; }
}
