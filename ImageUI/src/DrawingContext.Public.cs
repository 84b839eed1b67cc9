/*
 * Public operations of the abstract drawing context: shapes are added directly through the Add
 * methods, or built interactively by CreateShape from the current creation state and then taken
 * into the list by AcceptShape. Selection, deletion and processing-area resizing work on the
 * shared shapes list. Most changes end by calling the subclass's ChangeButtonStates, and often
 * Redraw, so the buttons and view follow the new state. Shape ids are maintained only when a
 * subclass overrides UseShapeIds to true, and are then kept as the numbers 1 to n.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.MouseActions;
using ImageUI.Shapes;
using ImageUI.Strategies;
using TubeContracts.Enums;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI {

	public abstract partial class DrawingContext {

		public abstract Color ShapeFillColor { get; }

		public virtual int RotationToggleIndex { get; set; }

		public Action<Point, Color?> OnMouseAction { get; set; }
		public Action<Shape> OnAfterShapeAdded { get; set; }
		public Action<Shape> OnBeforeShapeRemoved { get; set; }
		public Action<int, int> OnSelectionStateChanged { get; set; }

		public virtual ShapeCreationState CurrentShapeCreationState {
			get => currentShapeCreationState;
			set {
				currentShapeCreationState = value;
				ChangeButtonStates();
			}
		}

		public virtual Rotation4 DefaultImageRotation { get; set; }
		/// <summary>
		/// The sum is masked with 3 so it wraps into 0..3, e.g. default 3 plus toggle 2 gives 5
		/// &amp; 3 = 1.
		/// </summary>
		public virtual Rotation4 CurrentRotationIndex =>
			(Rotation4)( ( (int)DefaultImageRotation + RotationToggleIndex ) & 3 );

		public Action<ButtonsActiveState> OnButtonStateChangedAction { get; set; }

		private bool moveAllShapes;

		/// <summary>
		/// While all shapes move together, the strategy hides per-shape interaction symbols;
		/// buttons are refreshed and the view redrawn.
		/// </summary>
		public virtual bool MoveAllShapes {
			get => moveAllShapes;
			set {
				moveAllShapes = value;
				drawingStrategie.SuppressInteractionSymbols = moveAllShapes;
				ChangeButtonStates();
				this.Redraw();
			}
		}

		public virtual int ShapeOutlineThickness => 1;

		public virtual Color ShapeOutlineColor => Color.Black;

		public IList<Shape> Shapes => shapes;

		public virtual void ToggleImageRotation() {
			// The prefix increment calls the virtual setter once with the unmasked value (e.g. 4)
			// before the masked value (0) is assigned.
			RotationToggleIndex = ( ++RotationToggleIndex ) & 3;
		}
		public virtual void BestFitCurrentRepeat() {
		}

		/// <summary>
		/// Converts a ref4 value into the corresponding enum RotateFlipType. This is a bit unclean - the ref4
		/// semantics are hard coded here ... The enums should correspond, that's why we can cast them to ints.
		/// </summary>
		/// <param name="rotationIndex"></param>
		/// <returns></returns>
		public static RotateFlipType RotateFlipTypeFromRotationIndex(int rotationIndex) =>
			RotateFlipTypeFromImageRotation((Rotation4)rotationIndex);

		/// <summary>
		/// Any other value, including an out-of-range index passed through
		/// RotateFlipTypeFromRotationIndex, maps to no rotation.
		/// </summary>
		public static RotateFlipType RotateFlipTypeFromImageRotation(Rotation4 imageRotation) {
			switch ( imageRotation ) {
				case Rotation4.Rotation90: return RotateFlipType.Rotate90FlipNone;
				case Rotation4.Rotation180: return RotateFlipType.Rotate180FlipNone;
				case Rotation4.Rotation270: return RotateFlipType.Rotate270FlipNone;
				default: return RotateFlipType.RotateNoneFlipNone;
			}
		}

		/// <summary>
		/// Only the first selected shape is removed, and nothing happens when none is selected. The
		/// callback runs before removal, so listeners still find the shape in Shapes, then ids are
		/// compacted.
		/// </summary>
		public virtual void DeleteShape() {
			Shape selectedShape = GetSelectedShape();
			if ( selectedShape != null ) {
				FireBeforeShapeRemoved( selectedShape );
				shapes.Remove( selectedShape );
				ReAssignShapeIds();
				this.ChangeButtonStates();
				this.Redraw();
			}

		}

		#region Shape creation, multi creation

		/// <summary>
		/// The Add methods go through AddShape, which skips the IsValid check, the id assignment
		/// and the fill-color reset that AcceptShape performs.
		/// </summary>
		public void AddRectangle(Rectangle boundingBox, Color color) {
			AddShape(
				new Shapes.Rectangle( boundingBox, drawingStrategie: drawingStrategie, color: color )
			);

		}
		public void AddEllipse(Rectangle boundingBox, Color color) {
			AddShape(
				new Shapes.Ellipse( boundingBox, drawingStrategie, color )
			);
		}
		public void AddPolygon(List<Point> points, Color color) {
			AddShape(
				new Shapes.Polygon( points, drawingStrategie, color )
			);
		}

		public void AddLine(Point first, Point second, Color color) {
			AddShape( new Shapes.Line( first, second, drawingStrategie, color ) );
		}
		public void AddReticle(Point center, int radius, Color color) {
			AddShape(
				new Shapes.Reticle( center, radius, drawingStrategie, color,
					outlineThickness: this.ShapeOutlineThickness )
			);
		}

		/// <summary>
		/// Must be called only while currentShapeCreationState is one of the listed creation
		/// states, since the assignments after the switch dereference shape. Polygon ignores
		/// boundingBox, and the dual zone gets its reticle distance from GetPreferredLocation at
		/// distance 100 from the box center.
		/// </summary>
		public virtual Shape CreateShape(Rectangle boundingBox, bool isSelected) {
			Shape shape = null;
			switch ( currentShapeCreationState ) {
				case ShapeCreationState.Rectangle:
					shape = new Shapes.Rectangle( boundingBox, drawingStrategie, ShapeCreationColor ); break;
				case ShapeCreationState.Ellipse:
					shape = new Shapes.Ellipse( boundingBox, drawingStrategie, ShapeCreationColor ); break;
				case ShapeCreationState.Polygon:
					shape = new Shapes.Polygon( drawingStrategie, ShapeCreationColor ); break;
				case ShapeCreationState.MeasurementRepeat:
					shape = new Shapes.MeasurementZone( boundingBox, drawingStrategie,
						color: ShapeCreationColor, outlineThickness: ShapeOutlineThickness ); break;
				case ShapeCreationState.MeasurementDual:
					shape = new Shapes.MeasurementZone( boundingBox, drawingStrategie,
						color: ShapeCreationColor, outlineThickness: ShapeOutlineThickness,
						reticleDistance: GetPreferredLocation( GraphicCalculations.GetCenterOfRectangle( boundingBox ),
						100 ), connectorColor: ShapeOutlineColor ); break;
				case ShapeCreationState.ImageBox:
					shape = new ImageBox( boundingBox, drawingStrategie, ShapeCreationColor );
					break;
			}
			// The creation shape is drawn translucent in the creation color until AcceptShape
			// gives it its final colors.
			shape.Alpha = ShapeCreationAlpha;
			shape.OutlineThickness = ShapeOutlineThickness;
			shape.OutlineColor = ShapeOutlineColor;
			shape.IsSelected = isSelected;
			return shape;
		}

		/// <summary>
		/// Invalid shapes are dropped silently. The id is taken before the shape is added, so it
		/// counts only the existing shapes; the shape is then unselected and switched from creation
		/// to fill color.
		/// </summary>
		public virtual void AcceptShape(Shapes.Shape shape) {
			if ( shape == null )
				return;
			if ( shape.IsValid ) {
				if ( UseShapeIds ) {
					shape.Id = GetNextShapeId();
				}
				shape.IsSelected = false;
				shape.Color = ShapeFillColor;
				shape.OutlineColor = ShapeOutlineColor;
				shapes.Add( shape );
				ChangeButtonStates();
				FireAfterShapeAdded( shape );
			}
		}

		/// <summary>
		/// Only records the start point and the started flag; the internal ShapeCreationStartPoint
		/// and ShapeCreationStarted expose them.
		/// </summary>
		public virtual void StartShapeCreation(Point point) {
			this.shapeCreationStartPoint = point;
			this.ShapeCreationStarted = true;
		}

		#endregion
		#region adjustments by user input

		/// <summary>
		/// The first shape with the given id is used, and a missing id returns silently; childId is
		/// an index into Children, not an id.
		/// </summary>
		public void ChangeProcessingAreaWidth(int shapeId, int childId, bool doFindChild, int width) {
			Shape shape = shapes.Where( x => x.Id == shapeId ).FirstOrDefault();
			if ( shape == null ) return;
			if ( doFindChild ) {
				shape = shape.Children[childId];
			}
			ChangeProcessingAreaWidth( shape, width );
		}

		public void ChangeProcessingAreaHeight(int shapeId, int childId, bool doFindChild, int height) {
			Shape shape = shapes.Where( x => x.Id == shapeId ).FirstOrDefault();
			if ( shape == null ) return;
			if ( doFindChild ) {
				shape = shape.Children[childId];
			}
			ChangeProcessingAreaHeight( shape, height );
		}

		/// <summary>
		/// Keeps the horizontal center and the vertical extent. With center X 30 and width 21, the
		/// left edge is 30 - 10 = 20 under integer division, so odd widths extend one pixel further
		/// right.
		/// </summary>
		protected void ChangeProcessingAreaWidth(Shape shape, int width) {
			Rectangle bb = shape.ProcessingArea.BoundingBox;
			Point center = GraphicCalculations.GetCenterOfRectangle( bb );
			shape.ProcessingArea.BoundingBox = new Rectangle( center.X - width / 2, bb.Top, width, bb.Height );
			this.Redraw();
		}

		/// <summary>
		/// Same as the width case, but vertically: the center Y and the horizontal extent are kept.
		/// </summary>
		protected void ChangeProcessingAreaHeight(Shape shape, int height) {
			Rectangle bb = shape.ProcessingArea.BoundingBox;

			Point center = GraphicCalculations.GetCenterOfRectangle( bb );
			shape.ProcessingArea.BoundingBox = new Rectangle( bb.Left, center.Y - height / 2, bb.Width, height );
			this.Redraw();
		}



		#endregion

		#region Helpers

		protected void AddShape(Shape shape) {
			shape.OutlineColor = ShapeOutlineColor;
			shapes.Add( shape );
			this.ChangeButtonStates();
			this.FireAfterShapeAdded( shape );
		}

		/// <summary>
		/// The same buttonsActiveState instance is passed on every call, so receivers hold a live
		/// reference rather than a snapshot.
		/// </summary>
		protected void SendButtonActiveStateChanged() {
			OnButtonStateChangedAction?.Invoke( buttonsActiveState );
		}

		#endregion

		#region Shape ids

		protected virtual bool UseShapeIds => false;

		#endregion

		public Shape GetSelectedShape() =>
			this.shapes.Where( s => s.IsSelected ).FirstOrDefault();
		/// <summary>
		/// Returns every shape containing the point, in list order; the list is empty when none is
		/// hit.
		/// </summary>
		public List<Shape> GetHitShape(Point p) => this.shapes.Where( s => s.HitTest( p ) ).ToList();

		public void UnselectAllShapes() {
			foreach ( Shape shape in this.shapes )
				shape.IsSelected = false;
			this.ChangeButtonStates();
		}

		/// <summary>
		/// A creation button is active only when creation is off or already in this state, and the
		/// extra condition holds; while a rectangle is being created, the ellipse button is
		/// therefore off.
		/// </summary>
		protected virtual bool GetCreationState(ShapeCreationState state, bool creationButtonActiveCondition) =>
			( (currentShapeCreationState == state || currentShapeCreationState == ShapeCreationState.Off) &&
				creationButtonActiveCondition );

		/// <summary>
		/// Renumbers by current id order without changing list order, closing gaps left by
		/// deletions: ids 1, 3, 4 become 1, 2, 3.
		/// </summary>
		protected virtual void ReAssignShapeIds() {
			if ( !UseShapeIds ) return;
			if ( !shapes.Any() ) return;
			List<Shape> shapeList = shapes.OrderBy( s => s.Id ).ToList();
			int nextShapeId = 1;
			foreach ( Shape shape in shapeList )
				shape.Id = nextShapeId++;
		}

		/// <summary>
		/// Returns 0 when ids are unused. Otherwise compacting first makes Count + 1 exactly one
		/// past the largest id.
		/// </summary>
		protected virtual int GetNextShapeId() {
			if ( !UseShapeIds )
				return 0;
			if ( !shapes.Any() )
				return 1;
			ReAssignShapeIds();
			return shapes.Count + 1;
		}

		#region event helpers
		protected void FireMouseAction(Point imagePoint, Color color) {
			if ( OnMouseAction != null ) {
				OnMouseAction( imagePoint, color );
			}
		}

		protected void FireAfterShapeAdded(Shape shape) {
			OnAfterShapeAdded?.Invoke( shape );
		}
		protected void FireBeforeShapeRemoved(Shape shape) {
			OnBeforeShapeRemoved?.Invoke( shape );
		}
		/// <summary>
		/// Reports the selected shape's id, or 0 when nothing is selected; the second argument is
		/// always 0.
		/// </summary>
		public virtual void FireSelectionStateChanged() {
			if ( OnSelectionStateChanged != null ) {
				Shape selectedShape = GetSelectedShape();
				if ( selectedShape == null ) {
					OnSelectionStateChanged( 0, 0 );
				} else {
					OnSelectionStateChanged( selectedShape.Id, 0 );
				}
			}
		}

		#endregion

	}
}
