using System.Windows;
using TubeBase;

namespace TubeScan
{
    /// <summary>
    /// Maps a source image into the live-view screen area using the production zoom and zoom-center
    /// settings, cropping what does not fit.
    /// </summary>
    class StrobeWindowCropping
    {
        #region Public Properties (5) 

        /// <summary>
        /// Gets the destination rectangle.
        /// </summary>
        /// <value>The destination rectangle.</value>
        public Rect DestinationRect
        {
            get
            {
                // Centers the zoomed crop on the screen; e.g. a 1000 wide area with a 400 wide
                // crop at zoom 2 gives width 800 and left 100.
                return new Rect((screenAreaWidth - usedRect.Width * zoom) / 2.0, (screenAreaHeight - usedRect.Height * zoom) / 2.0, usedRect.Width * zoom, usedRect.Height * zoom);
            }
        }

        /// <summary>
        /// Gets the destination size.
        /// </summary>
        /// <value>The destination size.</value>
        public Size DestinationSize
        {
            get
            {
                return new Size(screenAreaWidth, screenAreaHeight);
            }
        }

        /// <summary>
        /// Gets the resulting zoom factor.
        /// </summary>
        /// <value>The zoom.</value>
        public double Zoom
        {
            get
            {
                return this.zoom;
            }
        }

        /// <summary>
        /// Gets the crop rect to be used as source rect.
        /// </summary>
        /// <value>The used rect.</value>
        public Rect SourceRect
        {
            get
            {
                return this.usedRect;
            }
        }

        /// <summary>
        /// Gets the calculation basis.
        /// </summary>
        /// <value>The size of the source.</value>
        public Size SourceSize
        {
            get
            {
                return this.sourceSize;
            }
            set
            {
                // Recalculates when the size changes or any zoom setting changed; the | means
                // settings are always re-read, since Update re-reads
                // nothing itself.
                if (this.sourceSize != value | this.UpdateZoomSettings())
                {
                    this.Update(value);
                }
            }
        }

        #endregion Public Properties 

        #region Private Fields (11) 

        private double screenAreaHeight;
        private double screenAreaWidth;
        private Size sourceSize;
        private Rect usedRect;
        private double viewCenterX;
        private double viewCenterY;
        private double viewZoom;
        private double zoom;
        #endregion Private Fields 

        #region Public Methods (2) 

        /// <summary>
        /// Updates the instance with currently valid settings.
        /// </summary>
        public void Update()
        {
            if (this.UpdateZoomSettings())
            {
                this.Update(this.sourceSize);
            }
        }
        #endregion Public Methods 

        #region Private Methods (3) 

        /// <summary>
        /// Calculates the cropping.
        /// </summary>
        /// <param name="aUsedPixelWidth">Width of a used pixel.</param>
        /// <param name="aUsedPixelHeight">Height of a used pixel.</param>
        /// <param name="crop">The crop.</param>
        /// <param name="absoluteZoom">The absolute zoom.</param>
        private static void CalculateCropping(double aUsedPixelWidth, double aUsedPixelHeight, out Rect crop, out double absoluteZoom)
        {
            double widthRatio;
            double heightRatio;
            double relativeZoom = 1;

            double displayWidth = GD.Production.MaxLiveImageScreenWidth;
            double displayHeight = GD.Production.MaxLiveImageScreenHeight;
            double zoom = GD.Production.LiveViewZoom;
            double centerX = GD.Production.LiveViewZoomCenterX;
            double centerY = GD.Production.LiveViewZoomCenterY;

            // Fit factor; the smaller ratio keeps the whole image on screen at zoom 1. A zero
            // source dimension divides by zero here.
            widthRatio = displayWidth / aUsedPixelWidth;
            heightRatio = displayHeight / aUsedPixelHeight;
            relativeZoom = System.Math.Min(widthRatio, heightRatio);

            // e.g. 2000x1000 source on a 1000x1000 area: relative 0.5, with LiveViewZoom 2
            // absolute becomes 1.0.
            absoluteZoom = relativeZoom * zoom;

            double imageWidth = aUsedPixelWidth * absoluteZoom;
            double imageHeight = aUsedPixelHeight * absoluteZoom;

            // Bildgroesse limited to the size of the screenarea
            double visibleImageWidth = System.Math.Min(imageWidth, displayWidth);
            double visibleImageHeight = System.Math.Min(imageHeight, displayHeight);

            double hiddenImageWidth = imageWidth - visibleImageWidth;
            double hiddenImageHeight = imageHeight - visibleImageHeight;

            // Cut-off part converted back to source pixels, rounded up so the crop never exceeds
            // the visible area; in the example 1000 pixels.
            double hiddenPixels = System.Math.Ceiling(hiddenImageWidth / absoluteZoom);
            double hiddenLines = System.Math.Ceiling(hiddenImageHeight / absoluteZoom);
            double hiddenPixelsLeft = 0;
            double hiddenPixelsRight = 0;
            double hiddenLinesTop = 0;
            double hiddenLinesBottom = 0;

            // Horizontale Zentrierung des Bildausschnitts bzw. Buffers
            if (centerX <= 0)
            {
                hiddenPixelsLeft = 0;
                hiddenPixelsRight = hiddenPixels;
            }
            else if (centerX >= 1)
            {
                hiddenPixelsLeft = hiddenPixels;
                hiddenPixelsRight = 0;
            }
            else
            {
                // Center 0.5 splits hidden pixels evenly, e.g. 500 left and 500 right; values
                // outside 0..1 clamp to one edge.
                hiddenPixelsLeft = System.Math.Round(centerX * hiddenPixels);
                hiddenPixelsRight = hiddenPixels - hiddenPixelsLeft;
            }

            // Vertikale Zentrierung des Bildausschnitts bzw. Buffers
            if (centerY <= 0)
            {
                hiddenLinesTop = 0;
                hiddenLinesBottom = hiddenLines;
            }
            else if (centerY >= 1)
            {
                hiddenLinesTop = hiddenLines;
                hiddenLinesBottom = 0;
            }
            else
            {
                hiddenLinesTop = System.Math.Round(centerY * hiddenLines);
                hiddenLinesBottom = hiddenLines - hiddenLinesTop;
            }
            // Width and height equal source size minus hidden pixels, e.g. 2000 - 1000 = 1000
            // columns starting at x 500.
            crop = new Rect(hiddenPixelsLeft, hiddenLinesTop, ((imageWidth / absoluteZoom) - hiddenPixelsLeft - hiddenPixelsRight), ((imageHeight / absoluteZoom) - hiddenLinesTop - hiddenLinesBottom));
        }

        /// <summary>
        /// Updates the zoom settings.
        /// </summary>
        /// <returns>Indicator whether there was a change.</returns>
        private bool UpdateZoomSettings()
        {
            double displayWidth = GD.Production.MaxLiveImageScreenWidth;
            double displayHeight = GD.Production.MaxLiveImageScreenHeight;
            double zoom = GD.Production.LiveViewZoom;
            double centerX = GD.Production.LiveViewZoomCenterX;
            double centerY = GD.Production.LiveViewZoomCenterY;

            // Exact double comparison; any change, however small, triggers a recalculation.
            if (displayWidth != this.screenAreaWidth ||
                displayHeight != this.screenAreaHeight ||
                zoom != this.viewZoom ||
                centerX != this.viewCenterX ||
                centerY != this.viewCenterY)
            {
                this.screenAreaWidth = displayWidth;
                this.screenAreaHeight = displayHeight;
                this.viewZoom = zoom;
                this.viewCenterX = centerX;
                this.viewCenterY = centerY;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates this instance, based upon settings.
        /// </summary>
        /// <param name="value">The basis size.</param>
        private void Update(Size value)
        {
            this.sourceSize = value;
            // Writes straight into the fields, so SourceRect and Zoom change together.
            CalculateCropping(value.Width, value.Height, out this.usedRect, out this.zoom);
        } 
        #endregion Private Methods 
    }
}
