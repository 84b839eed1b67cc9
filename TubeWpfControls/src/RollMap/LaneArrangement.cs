namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// Order of the lanes on the roll map, from top to bottom: lane 1 first (UpDown) or last
    /// (DownUp). The values are those of the roll map settings and of the combo box items.
    /// </summary>
    public enum LaneArrangement
    {
        UpDown = 0,
        DownUp = 1,
    }
}
