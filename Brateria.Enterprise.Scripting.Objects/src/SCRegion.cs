/*
 * Exposes a Region to scripts: each property reads and writes straight through to the Region
 * field, and nothing is stored here. This class never assigns Region itself.
 */
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Scripting.Objects;

public class SCRegion
{
    internal Region Region;
    public string? SearchablePages 
    {
        get { return Region.SearchablePages; }
        set { Region.SearchablePages = value; }
    }
    
    public double LocX
    {
        get { return Region.LocX; }
        set { Region.LocX = value; }
    }
    
    public double LocY
    {
        get { return Region.LocY; }
        set { Region.LocY = value; }
    }
    
    public double Width 
    {
        get { return Region.Width; }
        set { Region.Width = value; }
    }
    
    public double Height
    {
        get { return Region.Height; }
        set { Region.Height = value; }
    }
}
