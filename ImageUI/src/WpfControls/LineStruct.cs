namespace ImageUI.WpfControls
{
    /// <summary>
    /// A line from (X1, Y1) to (X2, Y2) in image pixels, such as a contour line drawn in the zone
    /// editor.
    /// </summary>
    public struct LineStruct
    {
        public int X1;
        public int Y1;
        public int X2;
        public int Y2;

        public LineStruct(int x1, int y1, int x2, int y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }
    }

    /// <summary>
    /// One segment of a pixel-brush stroke: from (X1, Y1) to (X2, Y2) in image pixels, painted
    /// with a brush of Size pixels.
    /// </summary>
    public struct DrawingLineInfo
    {
        public LineStruct Line;
        public int Size;

        public DrawingLineInfo(int x1, int y1, int x2, int y2, int size)
        {
            Line = new LineStruct(x1, y1, x2, y2);
            Size = size;
        }
    }
}
