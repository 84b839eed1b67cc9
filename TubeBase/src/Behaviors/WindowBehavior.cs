namespace TubeBase.Behaviors
{
    /// <summary>
    /// Base of the program's window behaviours (TubeScan's BUG_WindowBehavior). Nothing attaches
    /// one to a window and no member of it is called, so it holds nothing and needs no WPF type.
    /// </summary>
    public class WindowBehavior
    {
    }
}
