using System.Collections.Generic;
using System.Drawing;
using ImageUI.Shapes;
using ImageUI.Strategies;
using TubeContracts.Enums;

namespace ImageUI {
	public abstract partial class DrawingContext {

		/// <summary>
		/// This color is used to draw a new shape until it is added to the shapes list. It will also be
		/// used for the blending color.
		/// </summary>
		internal virtual byte ShapeCreationAlpha => 160;
		internal virtual Color ShapeCreationColor => Color.LightBlue;

		/// <summary>
		/// Used as the shape size when a shape is created with a single click and no drag.
		/// </summary>
		internal virtual int InitialShapeSize => 60;

		internal Point ShapeCreationStartPoint => shapeCreationStartPoint;
		/// <summary>
		/// True ... a new shape is being created, but is not ready yet.
		/// </summary>
		internal bool ShapeCreationStarted { get; set; } = false;

		/// <summary>
		/// The shape the user is currently creating. (during creation, before beeing added to shapes)
		/// </summary>
		internal Shape CreationShape {
			get => creationShape;
			set => creationShape = value;
		}

		/// <summary>
		/// True until the detail view has been rotated to the current RotationToggleIndex; both
		/// indices must match for no rotation to be needed.
		/// </summary>
		protected virtual bool ApplyDetailViewRotationRequired =>
			(RotationToggleIndex == appliedDetailViewRotationIndex) ? false : true;

		/// <summary>
		/// Holds a shape while the mouse is down. Only if this variable is not null, the shape can be moved.
		/// </summary>
		internal Shape ShapeCandidate {
			get => shapeCandidate;
			set => shapeCandidate = value;
		}

		internal IList<Shape> SelectionCandidates {
			get => this.selectionCandidates;
			set => this.selectionCandidates = value;
		}

		/// <summary>
		/// Taken from the drawing strategy on each access, so it always follows the current
		/// strategy.
		/// </summary>
		internal ZoomProvider ZoomProvider => drawingStrategie.ZoomProvider;
	}
}
