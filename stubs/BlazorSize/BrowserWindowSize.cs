// Stand-in for BlazorPro.BlazorSize: the size of the browser window in CSS pixels.
namespace BlazorPro.BlazorSize
{
    public class BrowserWindowSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
