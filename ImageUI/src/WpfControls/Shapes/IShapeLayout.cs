namespace ImageUI.WpfControls.Shapes
{
    /// <summary>
    /// The look a shape takes over in ShapeBase.ApplyLayout.
    /// </summary>
    public interface IShapeLayout
    {
        System.Windows.Media.Brush Fill { get; }
        System.Windows.Media.Brush Stroke { get; }
        double StrokeThickness { get; }
        double Opacity { get; }
    }
}
