namespace ImageUI {
	/// <summary>
	/// Determines states of buttons across the application. Whenever this state changes, the caller
	/// has to update the button state accordingly.
	/// </summary>
	public class ButtonsActiveState {
		#region Interface
		/// <summary>
		/// True ... allow shape creation
		/// </summary>
		public bool CreateRectangle { get; set; }
		/// <summary>
		/// True ... allow shape creation
		/// </summary>
		public bool CreateEllipse { get; set; }
		/// <summary>
		/// True ... allow shape creation
		/// </summary>
		public bool CreatePolygon { get; set; }
		/// <summary>
		/// True ... shapes can be moved
		/// </summary>
		public bool SelectedShapeExists { get; set; }
		/// <summary>
		/// True ... always move all shapes.
		/// </summary>
		public bool MoveAllShapes { get; set; }
		/// <summary>
		/// True ... Zoom out ist possible
		/// </summary>
		public bool CanZoomOut { get; set; }
		/// <summary>
		/// True ... create new repeat
		/// </summary>
		public bool CreateMeasurementZoneRepeat { get; set; }
		/// <summary>
		/// True ... create new dual markers
		/// </summary>
		public bool CreateMeasurementZoneDual { get; set; }
		/// <summary>
		/// True ... a shape can be deleted
		/// </summary>
		public bool CanDeleteShape { get; set; }
		#endregion
		#region ... for ImageViewerModule
		/// <summary>
		/// True ... shapes can be moved
		/// </summary>
		public bool AllowMoveShapes { get; set; }
		#endregion
	}
}
