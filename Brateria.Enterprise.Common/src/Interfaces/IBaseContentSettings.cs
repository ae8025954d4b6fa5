using System.Collections.Generic;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Which imported files are content, and how archives are handled.
/// </summary>
public interface IBaseContentSettings
{
    ZipFileHandling ZipFileHandling { get; set; }

    List<string> ZipFilePassWords { get; set; }

    UnsupportedContentLogics UnsupportedContentLogic { get; set; }

    bool IsValidContent(string sFileName);

    bool IsIgnoredFileFormat(string sFileName);

    string ReplaceExtension(string sFileName);
}
