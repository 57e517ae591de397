// Stand-in for the CoreGraphics namespace of the .NET for macOS bindings, which are not served
// here. Only the types and members that src/ calls.
namespace CoreGraphics
{
    public struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public enum CGWindowListOption : uint
    {
        All = 0,
        IncludingWindow = 1 << 3
    }
}
