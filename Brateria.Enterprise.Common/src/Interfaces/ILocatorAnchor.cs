using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An anchor text a locator positions its search by. OcrReader reads the search pattern, the
/// positions, distances and weight of a matched anchor through this type (Alternative.Anchor).
/// </summary>
public interface ILocatorAnchor
{
    string SearchPattern { get; set; }

    List<AnchorPositions> AnchorPositions { get; set; }

    double AnchorDistanceX { get; set; }

    double AnchorDistanceY { get; set; }

    AnchorDistanceLogic AnchorDistanceLogic { get; set; }

    int Weight { get; set; }

    IDatabaseDictionary Dictionary { get; set; }
}
