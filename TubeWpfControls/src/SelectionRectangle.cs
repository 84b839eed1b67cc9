/*
 * Draws a translucent selection box with a centred marker whose look depends on Symbol: a red
 * circle with a minus or plus, a circled W or I, or an orange W that is either fixed in size or
 * scaled to the box. The static constructor builds frozen pens, brushes and formatted letters once
 * and shares them across all instances, and the Symbol setter restyles the Border itself. OnRender
 * then draws the marker at the point given by Width and Height halved, so both need values for the
 * marker to land in place.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Globalization;


namespace TubeWpfControls
{
    /// <summary>
    /// SelectionRectangle denote the beginning and end Defects.
    /// </summary>
    public sealed class SelectionRectangle : Border
    {
        /// <summary>
        /// Backing field for Symbol; assign through the property so the border styling is applied
        /// along with it.
        /// </summary>
        private SelectionSymbol m_Symbol;

        public SelectionSymbol Symbol
        {
            get => m_Symbol;
            set
            {
                m_Symbol = value;
                // Both automatic-waste symbols get a borderless, square, clipped box filled with
                // the half-transparent coral brush; Opacity is not set here, so a 0.5 left by the
                // other branch stays in effect.
                if ((value == SelectionSymbol.AutoWaste) || (value == SelectionSymbol.AutoWasteScale))
                {
                    BorderThickness = new Thickness(0.0d);
                    Background = backgroundAutoWasteBrush;
                    CornerRadius = new CornerRadius(0.0d);
                    ClipToBounds = true;
                }
                else
                {
                    // Every other symbol gets a thin blue outline over light blue at half opacity,
                    // and with clipping off the marker may be drawn past the box edges.
                    BorderBrush = Brushes.Blue;
                    BorderThickness = new Thickness(1.0d);
                    Background = Brushes.LightBlue;
                    CornerRadius = new CornerRadius(1.0d);
                    Opacity = 0.5;
                    ClipToBounds = false;
                }
            }
        }

        /// <summary>
        /// Only read for Zoom, where Plus adds the vertical stroke that turns the minus sign into a
        /// plus.
        /// </summary>
        public SelectionSymbolMode SymbolMode { get; set; }

        /// <summary>
        /// Runs once before first use, and the order of steps matters: the formatted letters need
        /// the font and brushes, and the half sizes need the letters.
        /// </summary>
        static SelectionRectangle()
        {
            // the sizes are independent of DPI but the pen is not
            halfSymbolSizeZoom = 5;
            colorZoom = Color.FromArgb(128, 255, 0, 0);
            colorUserWaste = Color.FromArgb(128, 0, 0, 255);
            colorAutoWaste = TransparencySetter.SetTransparency(Colors.Coral, 128);

            font = new Typeface(new FontFamily("Arial Black"), FontStyles.Normal, FontWeights.UltraBold, FontStretches.Normal);
            
            // pen for Zoom
            symbolPenZoom = new Pen(new SolidColorBrush(colorZoom), 1.5);
            // Freezing makes the shared pens and brushes read-only, which lets every instance and
            // every render reuse the same objects.
            symbolPenZoom.Freeze();
            // pen for UserWaste
            symbolPenUserWaste = new Pen(new SolidColorBrush(colorUserWaste), 2.5);
            symbolPenUserWaste.Freeze();

            // brushes for UserWaste
            symbolDefaultBrush = new SolidColorBrush(Colors.Green);
            symbolDefaultBrush.Freeze();

            // UserWaste Text
            wasteText = new FormattedText(wasteLetter, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, font, 30, symbolDefaultBrush);
            ignoreText = new FormattedText(ignoreLetter, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, font, 30, symbolDefaultBrush);

            // Half sizes are measured once from the letters at size 30 and later become circle
            // radii after adding 2.
            halfSymbolSizeWaste = CalculateSymbolSize(wasteText);
            halfSymbolSizeIgnore = CalculateSymbolSize(ignoreText);

            // brush for automatic waste
            backgroundAutoWasteBrush = new SolidColorBrush(colorAutoWaste);
            backgroundAutoWasteBrush.Freeze();
            symbolAutoWasteBrush = new SolidColorBrush(Colors.Orange);
            symbolAutoWasteBrush.Freeze();

            // pen for automatic waste
            symbolPenAutoWaste = new Pen(new SolidColorBrush(Colors.Firebrick), 2.5);
            symbolPenAutoWaste.Freeze();

            // automatic waste symbol
            autoWasteText = new FormattedText(wasteLetter, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, font, 30, symbolAutoWasteBrush);
            halfSymbolSizeAutoWaste = CalculateSymbolSize(autoWasteText);
            
        }

        /// <summary>
        /// Returns the circle radius for a letter: half of the larger of its width and its height
        /// minus the bottom overhang, plus 4. Example: width 20 and height-minus-overhang 30 give
        /// max(10, 15) + 4 = 19, and OnRender then draws the circle with radius 21.
        /// </summary>
        private static double CalculateSymbolSize(FormattedText text)
        {
            return Math.Max((text.WidthIncludingTrailingWhitespace) / 2, (text.Height - text.OverhangAfter) / 2) + 4;
        }
        private static Color colorZoom;
        private static Color colorUserWaste;
        private static Color colorAutoWaste;

        private static Pen symbolPenZoom;
        internal static Pen symbolPenUserWaste;
        internal static Pen symbolPenAutoWaste;
        private static Brush symbolDefaultBrush;
        private static Brush symbolAutoWasteBrush;          // the same color as the symbolPenAutoWaste
        private static Brush backgroundAutoWasteBrush;      // background color for automatic waste
        private static Typeface font;
        private const string wasteLetter = "W";
        private const string ignoreLetter = "I";
        internal static FormattedText wasteText;
        internal static FormattedText autoWasteText;
        internal static FormattedText ignoreText;
        private static double halfSymbolSizeZoom;
        internal static double halfSymbolSizeWaste;
        /// <summary>
        /// Although static, this is rewritten during OnRender, so the last instance to render an
        /// automatic-waste symbol sets it for all.
        /// </summary>
        private static double halfSymbolSizeAutoWaste;
        internal static double halfSymbolSizeIgnore;

        // contain the calculated values
        private static double dpiX;
        private static double dpiY;

        /// <summary>
        /// Fills the shared DPI cache once: a nonzero dpiX stops further work, so a later change in
        /// display scaling is not picked up. The transform's scale factors times 96 give device
        /// DPI, e.g. an M11 of 1.25 gives 120. If the element has no presentation source yet, the
        /// fields stay 0 and the next call tries again.
        /// </summary>
        private void CalculateDPI()
        {
            if (dpiX != 0.0) return;

            PresentationSource source = PresentationSource.FromVisual(this);

            if (source != null)
            {
                dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            }
        }

        /// <summary>
        /// The base class draws the Border background and outline first, then the marker goes on
        /// top of them.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            switch (Symbol)
            {
                // Zoom draws a horizontal stroke 10 units long (half size 5), an optional vertical
                // stroke, and a circle of radius 7 around both.
                case SelectionSymbol.Zoom:
                    dc.DrawLine(symbolPenZoom, 
                        new Point(Width / 2 - halfSymbolSizeZoom, Height / 2), 
                        new Point(Width / 2 + halfSymbolSizeZoom, Height / 2));
                    if (SymbolMode == SelectionSymbolMode.Plus) 
                    {
                        dc.DrawLine(symbolPenZoom, 
                            new Point(Width / 2, Height / 2 - halfSymbolSizeZoom), 
                            new Point(Width / 2, Height / 2 + halfSymbolSizeZoom));
                    }
                    dc.DrawEllipse(null, symbolPenZoom, new Point(Width / 2, Height / 2), halfSymbolSizeZoom + 2, halfSymbolSizeZoom + 2);
                    break;
                case SelectionSymbol.Waste:
                    // The letter's top-left corner is offset by half its width and half its height
                    // so that the letter is centred; the circle uses the precomputed half size
                    // plus 2.
                    dc.DrawText(wasteText, new Point(Width / 2 - wasteText.WidthIncludingTrailingWhitespace / 2, Height / 2 - wasteText.Height / 2));
                    dc.DrawEllipse(null, symbolPenUserWaste, new Point(Width / 2, Height / 2), halfSymbolSizeWaste + 2, halfSymbolSizeWaste + 2);
                    break;
                case SelectionSymbol.AutoWaste:
                    // Recomputed from the fixed-size letter because the scaled case below
                    // overwrites the shared static value.
                    halfSymbolSizeAutoWaste = CalculateSymbolSize(autoWasteText);
                    dc.DrawText(autoWasteText, new Point(Width / 2 - autoWasteText.WidthIncludingTrailingWhitespace / 2, Height / 2 - autoWasteText.Height / 2));
                    dc.DrawEllipse(null, symbolPenAutoWaste, new Point(Width / 2, Height / 2), halfSymbolSizeAutoWaste + 2, halfSymbolSizeAutoWaste + 2);
                    break;
                case SelectionSymbol.AutoWasteScale:
                    CalculateDPI();

                    //Calculating the font size to fit inside the smallest dimension, either horizontally or vertically.
                    double emsize = 72.0 * Math.Min(this.Width / dpiX, this.Height / dpiY) / 3; //We divide by 3 for a margin (Leaving one third of the space for margins).
                    // emsize is the smaller of width and height in inches, times 72, divided by 3.
                    // Example at 96 DPI with a 90 by 60 box: min(0.9375, 0.625) = 0.625, times 72
                    // gives 45, divided by 3 gives 15. A zero-size box gives 0, and then only the
                    // border is drawn.
                    if (emsize > 0)
                    {
                        // A new letter is built on each render because its size follows the
                        // current box size.
                        FormattedText text = new FormattedText(wasteLetter, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, font, emsize, symbolAutoWasteBrush);
                        halfSymbolSizeAutoWaste = CalculateSymbolSize(text);
                        dc.DrawText(text,
                            new Point(Width / 2 - text.WidthIncludingTrailingWhitespace / 2, Height / 2 - text.Height/2));
                        dc.DrawEllipse(null, symbolPenAutoWaste, new Point(Width / 2, Height / 2),
                            halfSymbolSizeAutoWaste + 2, halfSymbolSizeAutoWaste + 2);
                    }
                    break;
                case SelectionSymbol.Ignore:
                    dc.DrawText(ignoreText, new Point(Width / 2 - ignoreText.WidthIncludingTrailingWhitespace / 2, Height / 2 - ignoreText.Height / 2));
                    dc.DrawEllipse(null, symbolPenUserWaste, new Point(Width / 2, Height / 2), halfSymbolSizeIgnore + 2, halfSymbolSizeIgnore + 2);
                    break;
                // Any other symbol value draws only the border.
                default:
                    break;
            }
        }
    }

}
