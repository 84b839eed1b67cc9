namespace ImageUI {
	/// <summary>
	/// What of the selected measurement zone is selected: nothing, its only reticle, one of its two
	/// reticles, or both.
	/// </summary>
	public enum MeasurementZoneSelectionState {
		None,
		OneOfOne,
		OneOfTwo,
		TwoOfTwo
	}
}
