/*
 * Sets up the mask editor drawing context: shapes use a yellow fill and blue outline, the outline
 * is thicker when a shape is selected or in move-all mode, and button availability follows
 * creation and move-all state. A shape under creation counts as the active shape ahead of the
 * selected one.
 */
#region using

using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ImageUI.Shapes;

#endregion

namespace ImageUI
{
	/// <summary>
	/// Subclass of DrawingContext for DrawingContextFormsMaskEditor.
	/// </summary>
	public class DrawingContextFormsMaskEditor : DrawingContextForms
	{
		public DrawingContextFormsMaskEditor(PictureBox pictureBox) : base(pictureBox)
		{
		}

		public override System.Drawing.Color ShapeFillColor { get { return Color.Yellow; }}
		public override System.Drawing.Color ShapeOutlineColor { get { return Color.Blue; } }
		public override void SetShapeOutlineThickness(Shape shape)
		{
			if(shape.IsSelected || MoveAllShapes)
			{
				shape.OutlineThickness = 2;
			}
			else
			{
				shape.OutlineThickness = ShapeOutlineThickness;
			}
		}

		/// <summary>
		/// Creation buttons are turned off in move-all mode, and moving all shapes is offered only
		/// with more than one shape, no creation under way and creation mode off.
		/// </summary>
		protected override void ButtonStatesChangedHandler()
		{
			bool allowedToCreate = MoveAllShapes == false;
			buttonsActiveState.CreateRectangle = GetCreationState(ShapeCreationState.Rectangle, allowedToCreate);
			buttonsActiveState.CreateEllipse = GetCreationState(ShapeCreationState.Ellipse, allowedToCreate);
			buttonsActiveState.CreatePolygon = GetCreationState(ShapeCreationState.Polygon, allowedToCreate);
			buttonsActiveState.SelectedShapeExists = creationShape != null || shapes.Any(s => s.IsSelected);
			buttonsActiveState.MoveAllShapes = MoveAllShapes;
			buttonsActiveState.AllowMoveShapes = Shapes.Count > 1 && creationShape == null && currentShapeCreationState == ShapeCreationState.Off;
			buttonsActiveState.CanZoomOut = ZoomProvider.CanZoomOut;
		}

		public override Shape GetActiveShape()
		{
			if (creationShape != null)
			{
				return creationShape;
			}

			return GetSelectedShape();
		}

		protected override void ResetShapes()
		{
			base.ResetShapes();
			creationShape = null;
			shapeCandidate = null;
		}

		/// <summary>
		/// Keeps the current creation shape as the candidate before the base starts a new one,
		/// since paint draws shapeCandidate separately.
		/// </summary>
		public override void StartShapeCreation(Point point)
		{
			shapeCandidate = creationShape;
			base.StartShapeCreation(point);
		}

	}
}
