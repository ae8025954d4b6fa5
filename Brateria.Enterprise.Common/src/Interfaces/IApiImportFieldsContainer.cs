using System.Collections.Generic;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An account or workflow that defines the fields an API import may pass.
/// </summary>
public interface IApiImportFieldsContainer
{
    List<ApiImportField> ApiImportFields { get; set; }
}
