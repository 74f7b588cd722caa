// Stand-in for Apple's CoreGraphics and ImageIO types the programs name: plain values, nothing is drawn.
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public struct CGSize
    {
        public CGSize(double width, double height) { Width = (NFloat)width; Height = (NFloat)height; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = (NFloat)x; Y = (NFloat)y; Width = (NFloat)width; Height = (NFloat)height;
        }
        public NFloat X { get; set; }
        public NFloat Y { get; set; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }
        public CGSize Size => new(Width, Height);
    }
}

namespace ImageIO
{
    /// <summary>An image source (the updater's application icon); never decoded here.</summary>
    public class CGImageSource { }
}
