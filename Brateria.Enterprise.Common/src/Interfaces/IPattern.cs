using System.Xml;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A classification or rule pattern, saved to and loaded from the project XML.
/// </summary>
public interface IPattern : IValidate, IItemsCopyPaste
{
    XmlElement SaveToXml(XmlDocument xml);

    IPattern LoadFromXml(XmlNode xnMain, bool optional);

    /// <summary>
    /// Whether the item matches the pattern (extraction patterns); patterns without a match rule throw.
    /// </summary>
    bool IsMatch(IImportInfo info, bool bReturn, IProgress<ProgressMessage> progress, CancellationToken ct, Guid projectId, IDocumentProcess docProcess, bool ignorePageRestrictions = false) => throw new NotSupportedException("IsMatch is not defined for " + GetType().Name);
}
