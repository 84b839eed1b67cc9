/*
 * A rectangle shape that carries a bitmap plus a list of region-of-interest rectangles, and keeps
 * those regions in step with the box: scaling, cloning, moving and rotating each apply the same
 * operation to every region. The bitmap reference is shared between copies, while each region is
 * copied on its own. Drawing first runs the base rectangle drawing and then hands the box to the
 * strategy, which paints the image, the processing area and the regions.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ImageUI.Strategies;
using TubeContracts.Enums;
using static TubeContracts.Enums.Rotation4;

namespace ImageUI.Shapes
{
    public class ImageBox: Rectangle
    {
        public ImageBox(System.Drawing.Rectangle boundingBox, IDrawingStrategy drawingStrategy, Color color): base(boundingBox, drawingStrategy, color)
        {
            RegionsOfInterest=new List<Rectangle>();
        }

        public Bitmap Image { get; set; }

        public List<Rectangle> RegionsOfInterest { get; set; }

        public bool HasRegionOfInterest => RegionsOfInterest.Any();

        public override System.Drawing.Rectangle ValidBoundaries
        {
            get
            {
                // Only the 1x1 pixel at the box center is reported, so move validation lets the
                // box slide until its center reaches the image edge, even if most of it is then
                // outside.
                Point center=GraphicCalculations.GetCenterOfRectangle(BoundingBox);
                return new System.Drawing.Rectangle(center.X, center.Y, 1, 1);
            }
        }

        public override void Draw()
        {
            if(!Visible)
            {
                return;
            }
            base.Draw();
            DrawingStrategy.DrawImageBox(this);
        }

        public override Shape GetScaledCopy(ZoomProvider zoomProvider)
        {
            ImageBox copy=new ImageBox(zoomProvider.GetScaledRectangle(BoundingBox), DrawingStrategy, Color);
            copy.CopyFromOther(this, true, zoomProvider);
            // Assignment shares the same Bitmap object with the copy, not its pixels.
            copy.Image=Image;
            foreach(var roi in RegionsOfInterest)
            {
                copy.RegionsOfInterest.Add(roi.GetScaledCopy(zoomProvider) as Rectangle);
            }
            return copy;
        }

        public override Shape Clone()
        {
            ImageBox copy=new ImageBox(BoundingBox, DrawingStrategy, Color);
            copy.CopyFromOther(this, false);
            copy.Image=Image;
            foreach(var roi in RegionsOfInterest)
            {
                copy.RegionsOfInterest.Add(roi.Clone() as Rectangle);
            }
            return copy;
        }

        public override void Move(Point shift, Shape originalShape, bool selectedChildrenOnly)
        {
            base.Move(shift, originalShape, selectedChildrenOnly);
            if(HasRegionOfInterest)
            {
                ShapeDefinitionRectangle shapeDefinition = new ShapeDefinitionRectangle();
                ImageBox originalImageBox = originalShape as ImageBox;
                // Regions are paired by index with the original box's regions, so originalShape
                // must be an ImageBox with at least as many regions; each region moves relative to
                // its own pre-move state.
                for(int i=0; i < RegionsOfInterest.Count; i++)
                {
                    shapeDefinition.MoveShape(shift, RegionsOfInterest[i], originalImageBox.RegionsOfInterest[i], selectedChildrenOnly);
                }
            }
        }

        public void ApplyRotation(Rotation4 rotationIndex, Size contextImageSize)
        {
            // The box, its regions and the processing area are all rotated against the same
            // context image size, which keeps their relative placement.
            BoundingBox=ImageAreaTransformation.Rotate(BoundingBox, contextImageSize, rotationIndex, false);
            RegionsOfInterest.ForEach(x=>x.BoundingBox=ImageAreaTransformation.Rotate(x.BoundingBox, contextImageSize, rotationIndex, false));
            if(ProcessingArea!=null)
            {
                ProcessingArea.BoundingBox=ImageAreaTransformation.Rotate(ProcessingArea.BoundingBox, contextImageSize, rotationIndex, false);
            }
        }
    }
}
