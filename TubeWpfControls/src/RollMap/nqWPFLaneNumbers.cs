/*
 * Draws the lane numbers and track names for the roll map control that encloses it, and turns
 * left-button releases into lane selection events. On load it walks up the tree to find that
 * control, then subscribes to its property, brush and font changes so that any of them triggers a
 * redraw. Unload removes those handlers and drops the reference. Row positions, the lane under a
 * click and the selected/unselected pair all come from nqWPFCustomTickBar, so the numbers stay
 * aligned with the tick bar's rows.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// The lane numbers (from 1) and track names beside the roll map, each at the height of its row
    /// of the roll-map control it sits in. A click on a number selects that lane, or unselects it
    /// when it is the selected one (LaneClicked).
    /// </summary>
    public class nqWPFLaneNumbers : FrameworkElement
    {
        private nqWPFRollMapControl rollMap;

        public event LaneSelectionEventHandler LaneClicked;

        public nqWPFLaneNumbers()
        {
            Loaded += nqWPFLaneNumbers_Loaded;
            Unloaded += nqWPFLaneNumbers_Unloaded;
        }

        /// <summary>
        /// This is the found roll map control, seen through its configuration interface; it is null
        /// before Loaded finds one and after Unloaded.
        /// </summary>
        private IWpfRollMapControlConfiguraion Configuration { get { return rollMap; } }

        private void nqWPFLaneNumbers_Loaded(object sender, RoutedEventArgs e)
        {
            DependencyObject element = this;
            // Stops at the first nqWPFRollMapControl ancestor; if none is found, element ends as
            // null and only the transparent background is drawn.
            while (element != null && !(element is nqWPFRollMapControl))
                element = LogicalTreeHelper.GetParent(element) ?? VisualTreeHelper.GetParent(element);
            rollMap = element as nqWPFRollMapControl;
            if (rollMap == null)
                return;
            rollMap.PropertyChanged += RollMap_PropertyChanged;
            // These subscriptions must mirror the removals in Unloaded, otherwise the roll map's
            // events keep holding this element.
            Configuration.LaneBrushChanged += InvalidateVisual;
            Configuration.FontChanged += InvalidateVisual;
            InvalidateVisual();
        }

        private void nqWPFLaneNumbers_Unloaded(object sender, RoutedEventArgs e)
        {
            if (rollMap == null)
                return;
            rollMap.PropertyChanged -= RollMap_PropertyChanged;
            Configuration.LaneBrushChanged -= InvalidateVisual;
            Configuration.FontChanged -= InvalidateVisual;
            // With no roll map, OnRender draws only the background and clicks raise nothing until
            // the next Loaded.
            rollMap = null;
        }

        private void RollMap_PropertyChanged(bool changesSize)
        {
            InvalidateVisual();
        }

        private FormattedText Text(string text)
        {
            IWpfRollMapControlConfiguraion c = Configuration;
            // The pixels-per-dip value keeps the text at its intended size on high-DPI screens.
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(c.ScaleTextFontFamily, c.ScaleTextFontStyle, c.ScaleTextFontWeight, c.ScaleTextFontStretch),
                c.ScaleTextFontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Transparent, so that a click anywhere beside the rows reaches this element.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
            IWpfRollMapControlConfiguraion c = Configuration;
            if (c == null)
                return;
            for (int lane = 0; lane < nqWPFCustomTickBar.Lanes(c); lane++)
                DrawCentred(dc, Text((lane + 1).ToString()), nqWPFCustomTickBar.LaneY(c, lane));
            // A null list counts as empty, and only names covered by both ExtraTracks and the list
            // are drawn; for example, ExtraTracks 3 with two names draws two.
            string[] names = c.TrackNames ?? new string[0];
            for (int track = 0; track < Math.Min(c.ExtraTracks, names.Length); track++)
                DrawCentred(dc, Text(names[track]), nqWPFCustomTickBar.TrackY(c, track));
        }

        private void DrawCentred(DrawingContext dc, FormattedText text, double y)
        {
            // For example, a width of 40 with text 10 by 14 at y 100 draws at (15, 93).
            dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, y - text.Height / 2));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // A negative lane, including the -1 used when no roll map is attached, ends the
            // handler without raising LaneClicked.
            int lane = rollMap != null ? nqWPFCustomTickBar.LaneAt(rollMap, e.GetPosition(this).Y) : -1;
            if (lane < 0 || LaneClicked == null)
                return;
            int selected, unselected;
            nqWPFCustomTickBar.LaneClickPair(rollMap.defectsData, lane, out selected, out unselected);
            LaneClicked(selected, unselected);
        }
    }
}
