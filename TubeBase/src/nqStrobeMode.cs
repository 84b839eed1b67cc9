namespace TubeBase
{
    /// <summary>
    /// How the stripe cameras' lights are strobed: one flash a frame, or pulse-width modulated
    /// (Expert), which has white balance files of its own.
    /// </summary>
    public enum nqStrobeMode
    {
        Standard = 0,
        Expert = 1
    }
}
