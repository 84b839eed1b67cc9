namespace Utilities
{
  /// <summary>
  /// Window messages the programs post to their own forms.
  /// </summary>
  public static class User32
  {
    /// <summary>
    /// Posted by the capture thread when a frame is ready; WParam holds the buffer index.
    /// An application-defined id (WM_APP + 1), clear of the WM_USER range.
    /// </summary>
    public const int WM_NEW_FRAME = 0x8000 + 1;
  }
}
