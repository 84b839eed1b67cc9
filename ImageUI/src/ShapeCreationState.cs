namespace ImageUI {
	/// <summary>
	/// Which shape the mouse creates; Off selects and moves the existing shapes.
	/// </summary>
	public enum ShapeCreationState {
		Off,
		Rectangle,
		Ellipse,
		Polygon,
		MeasurementRepeat,
		MeasurementDual,
		ImageBox
	}
}
