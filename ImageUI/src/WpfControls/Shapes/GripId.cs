namespace ImageUI.WpfControls.Shapes
{
    /// <summary>
    /// The eight grips of a rectangle-based shape: its corners and edge midpoints, named by compass
    /// direction with north at the top.
    /// </summary>
    public enum GripId
    {
        NorthWest,
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West
    }
}
