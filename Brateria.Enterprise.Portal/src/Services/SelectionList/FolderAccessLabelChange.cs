/*
 * Immutable record pairing an inventory and label id with a remove flag, folder values and a
 * count.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

/// <summary>
/// Equality compares Folders by list reference, not contents.
/// </summary>
public sealed record FolderAccessLabelChange(Guid InventoryId, Guid LabelId, bool Remove, IReadOnlyList<FolderAccessLabelValue> Folders, int Replacements);
