using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A configuration object that checks its own settings. parentIds are the ids of the objects
/// above it, passed on into each ValidateResult.
/// </summary>
public interface IValidate
{
    List<ValidateResult> Validate(List<Guid> parentIds);
}
