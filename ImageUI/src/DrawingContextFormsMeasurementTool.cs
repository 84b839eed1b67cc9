/*
 * Specializes the Windows Forms drawing context for measurement zones, which are shapes whose
 * children are one or two reticles with processing areas. Static zone parameters are copied from
 * the distance-monitoring settings at construction and again before each shape is created, so new
 * zones take the configured processing-area color, alpha and default size. The active selection
 * resolves to either the whole zone or its single selected reticle, and listeners receive it as a
 * zone id plus a reticle code. Button availability is recomputed from the shape list, the
 * configured zone limit and whether all shapes are being moved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ImageUI.Shapes;
using TubeContracts.Configuration;
using TubeContracts.Inspection;
using Rectangle = System.Drawing.Rectangle;

namespace ImageUI
{
    public class DrawingContextFormsMeasurementTool : DrawingContextForms
    {
        /// <summary>
        /// The setter refreshes button states before passing the new creation state to the base.
        /// </summary>
        public override ShapeCreationState CurrentShapeCreationState
        {
            get => base.CurrentShapeCreationState;
            set
            {
                var osmz = OnMeasurementZoneMoved; //workaround. calling ChangeButtonStates() will open screen and set the handler to null. so save it here and restore it.
                ChangeButtonStates();
                base.CurrentShapeCreationState = value;
                OnMeasurementZoneMoved = osmz;
            }

        }

        /// <summary>
        /// Forwards to the mouse action handler. When no handler exists, reading returns null and
        /// assignments are silently dropped.
        /// </summary>
        public Action OnMeasurementZoneMoved
        {
            get => mouseActionHandler?.OnShapeMoved;
            set
            {
                if (mouseActionHandler == null)
                {
                    return;
                }

                mouseActionHandler.OnShapeMoved = value;
            }
        }

        public override Color ShapeFillColor => Color.Lime;

        /// <summary>
        /// While all shapes are being moved, the drawing strategy's selected-outline color takes
        /// precedence. Otherwise zones are outlined in lime.
        /// </summary>
        public override Color ShapeOutlineColor
        {
            get
            {
                if (MoveAllShapes)
                {
                    return drawingStrategie.SelectedShapeOutlineColor;
                }

                return Color.Lime;
            }
        }

        /// <summary>
        /// Follows the same rule as ShapeOutlineColor, but uses red for zones marked invalid.
        /// </summary>
        public Color ShapeOutlineColorInvalid
        {
            get
            {
                if (MoveAllShapes)
                {
                    return drawingStrategie.SelectedShapeOutlineColor;
                }

                return Color.Red;
            }
        }

        public override int ShapeOutlineThickness => 3;

        protected override bool UseShapeIds => true;

        /// <summary>
        /// Derived from the selected MeasurementZone. Exactly one selected reticle gives OneOfTwo
        /// when the zone has two reticles and OneOfOne otherwise. Any other count of selected
        /// reticles, zero or two, gives TwoOfTwo.
        /// </summary>
        public MeasurementZoneSelectionState SelectionState
        {
            get
            {
                var sh = GetSelectedShape() as MeasurementZone;
                if (sh == null)
                {
                    return MeasurementZoneSelectionState.None;
                }

                if (sh.Reticles.Count(x => x.IsSelected) == 1)
                {
                    if (sh.Reticles.Count != 2)
                    {
                        return MeasurementZoneSelectionState.OneOfOne;
                    }

                    return MeasurementZoneSelectionState.OneOfTwo;
                }

                return MeasurementZoneSelectionState.TwoOfTwo;
            }
        }

        private TubeContracts.Configuration.IDistanceMonitoringConfiguration settings;

        public DrawingContextFormsMeasurementTool(PictureBox pictureBox, TubeContracts.Configuration.IDistanceMonitoringConfiguration settings) : base(pictureBox)
        {
            this.settings = settings;
            SetMeasurementZoneParameters();
        }

        /// <summary>
        /// If exactly one child is selected, that child is returned. With zero or several selected
        /// children the parent zone is active, so edits apply to the whole zone.
        /// </summary>
        public override Shape GetActiveShape()
        {
            var sh = GetSelectedShape();
            if (sh == null)
            {
                return null;
            }

            List<Shape> selChildren = sh.Children.Where(r => r.IsSelected).ToList();
            if (selChildren.Count == 1)
            {
                return selChildren[0];
            }

            return sh;
        }

        /// <summary>
        /// Listeners receive (0, 0) when no zone is selected. Otherwise they get the zone id, with
        /// reticle code 1 only when a partnered zone has its second reticle selected and its first
        /// not. For example, both reticles selected gives code 0.
        /// </summary>
        public override void FireSelectionStateChanged()
        {
            if (OnSelectionStateChanged != null)
            {
                var sh = GetSelectedShape() as MeasurementZone;
                if (sh == null)
                {
                    OnSelectionStateChanged(0, 0);
                }
                else
                {
                    int reticleCode = 0;
                    if (sh.HasPartner && !sh.Reticles[0].IsSelected && sh.Reticles[1].IsSelected)
                    {
                        reticleCode = 1;
                    }

                    OnSelectionStateChanged(sh.Id, reticleCode);
                }
            }
        }

        public override void SetShapeOutlineThickness(Shape shape)
        {
            shape.OutlineThickness = ShapeOutlineThickness;
        }

        /// <summary>
        /// Acts only on the first selected reticle of the selected zone, and does nothing without
        /// one. isWidth chooses whether the width or the height of its processing area changes.
        /// </summary>
        public void ChangeSelectedReticleProcesingAreaExtension(bool isWidth, int value)
        {
            var parentShape = GetSelectedShape() as MeasurementZone;
            if (parentShape == null)
            {
                return;
            }

            var shape = parentShape.Reticles.Where(x => x.IsSelected).FirstOrDefault();
            if (shape == null)
            {
                return;
            }

            if (isWidth)
            {
                ChangeProcessingAreaWidth(shape, value);
            }
            else
            {
                ChangeProcessingAreaHeight(shape, value);
            }

        }

        /// <summary>
        /// Takes the second reticle when the zone has more than one and that one is selected,
        /// otherwise the first. The center of its bounding box is then converted from image to
        /// screen coordinates through the zoom provider.
        /// </summary>
        public Point GetReticleCenterScreenById(int zoneId)
        {
            var zone = shapes.Where(x => x.Id == zoneId).First() as MeasurementZone;
            Point center = GraphicCalculations.GetCenterOfRectangle((zone.Reticles.Count > 1 && zone.Reticles[1].IsSelected ? zone.Reticles[1] : zone.Reticles[0]).BoundingBox);
            return ZoomProvider.ImageToScreenConversion(center, true);
        }

        /// <summary>
        /// Builds a zone from stored measurement data with the current outline settings. It also
        /// wires the move check used by every zone this class creates.
        /// </summary>
        public void AddZoneFromDataObject(IMeasurementData dataObject)
        {
            MeasurementZone mz = new MeasurementZone(dataObject, InitialShapeSize, drawingStrategie, ShapeOutlineColor, ShapeOutlineThickness);
            mz.CheckIfOnlySelectedChildrenAreMoved = CheckIfOnlySelectedChildrenOfZoneAreMoved;
            shapes.Add(mz);
        }

        public override Shape CreateShape(Rectangle boundingBox, bool isSelected)
        {

            // Refreshed here so that settings read after construction reach the static zone
            // parameters before the base builds the shape.
            SetMeasurementZoneParameters();
            var shape = base.CreateShape(boundingBox, isSelected);
            shape.CheckIfOnlySelectedChildrenAreMoved = CheckIfOnlySelectedChildrenOfZoneAreMoved;
            return shape;

        }

        /// <summary>
        /// Unknown ids are ignored. The color is read at call time, so while MoveAllShapes is set,
        /// valid and invalid zones both get the selected-outline color.
        /// </summary>
        public void SetValidStateOfMeasurementZone(int shapeId, bool valid)
        {
            var sh = shapes.Where(x => x.Id == shapeId).FirstOrDefault();
            if (sh == null)
            {
                return;
            }

            if (valid)
            {
                sh.OutlineColor = ShapeOutlineColor;
            }
            else
            {
                sh.OutlineColor = ShapeOutlineColorInvalid;
            }
        }

        /// <summary>
        /// Selection is made by calling DoSelect at the center of the first zone's first reticle
        /// bounding box.
        /// </summary>
        protected override void SelectFirstIfNoneSelected()
        {
            if (GetSelectedShape() != null)
            {
                return;
            }

            if (shapes.Count < 1)
            {
                return;
            }

            var s1 = shapes[0] as MeasurementZone;
            s1.DoSelect(GraphicCalculations.GetCenterOfRectangle(s1.Reticles[0].BoundingBox));
        }

        protected override void OnImageAreaMouseDown(object sender, MouseEventArgs e)
        {
            base.OnImageAreaMouseDown(sender, e);
        }

        protected override void ButtonStatesChangedHandler()
        {
            bool shapeSelected = shapes.Any(s => s.IsSelected);
            // Compares for exact equality with the configured maximum. Reaching it disables both
            // zone-creation buttons.
            bool maxNumberOfZonesReached = shapes.Count == settings.MaximumNumberOfZonesAllowed;
            bool allowCreate = !MoveAllShapes && !maxNumberOfZonesReached;

            buttonsActiveState.CreateMeasurementZoneRepeat = GetCreationState(ShapeCreationState.MeasurementRepeat, allowCreate);
            buttonsActiveState.CreateMeasurementZoneDual = GetCreationState(ShapeCreationState.MeasurementDual, allowCreate);
            buttonsActiveState.CanDeleteShape = !MoveAllShapes & shapeSelected;
            buttonsActiveState.CanZoomOut = ZoomProvider.CanZoomOut;
            buttonsActiveState.SelectedShapeExists = shapeSelected;
            // Moving shapes requires at least two zones, no shape currently being created, and
            // creation switched off.
            buttonsActiveState.AllowMoveShapes = shapes.Count > 1 && creationShape == null && currentShapeCreationState == ShapeCreationState.Off;
        }

        private void SetMeasurementZoneParameters()
        {
            MeasurementZone.ProcessingAreaAlpha = settings.ProcessingAreaAlpha;
            MeasurementZone.ProcessingAreaColor = settings.ProcessingAreaColor;
            // The width comes from the number of processing lines per measurement, and the height
            // from the number of pixels per processing line.
            MeasurementZone.ProcessingAreaDefaultSize = new Size(settings.InitialNumberOfProcessingLinesPerMeasurement, settings.InitialNumberOfPixelsPerProcessingLine);
        }

        /// <summary>
        /// Handed to zones as a delegate. True means a drag moves only the zone's selected
        /// children, which holds whenever all-shape moving is off.
        /// </summary>
        private bool CheckIfOnlySelectedChildrenOfZoneAreMoved()
        {
            return !MoveAllShapes;
        }
    }
}
