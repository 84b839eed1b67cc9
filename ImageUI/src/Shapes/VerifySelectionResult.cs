/*
 * A plain holder for two settable boolean flags about selection changes.
 */
namespace ImageUI.Shapes
{
  public class VerifySelectionResult
  {
    public bool IsNoLongerSelected { get; set; }
    public bool ChildSelectionHasChanged { get; set; }
  }
}
