/*
 * Contracts between the roll map control and its users. The large configuration interface holds
 * layout sizes, fonts, brushes and colours, with change events and mouse interaction events. The
 * small interface exposes read-only state. The configuration side inherits one general
 * property-change event and pairs each settable brush, colour and pen except Fill with its own
 * change event, so listeners can redraw only what changed. All scale text font properties share
 * the single FontChanged event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using TubeSystem.Objects;

namespace TubeWpfControls
{
    public interface IWpfRollMapPropertyChanged
    {
        event Action<bool> PropertyChanged;
    }

    /// <summary>
    /// Inherits PropertyChanged, so code that holds only this interface can subscribe to general
    /// changes without knowing the concrete control.
    /// </summary>
    public interface IWpfRollMapControlConfiguraion : IWpfRollMapPropertyChanged
    {
        RollMap.LaneArrangement LaneArrangement { get; set; }
        RollMap.RollDirection RollDirection { get; set; }
        int ActiveLanes { get; set; }
        int ExtraTracks { get; set; }

        int ReservedChars { get; set; }

        int MaxDefectVisualWidth { get; set; }
        int MinDefectVisualWidth { get; set; }
        int MaxDefectVirtualWidth { get; set; }
        int MinDefectVirtualWidth { get; set; }

        int MinChars { get; set; }

        /// <summary>
        /// Position has no setter here, so configuration code can read the current position but
        /// cannot move it through this interface.
        /// </summary>
        double Position { get; }

        double LaneWasteHeight { get; set; }
        double LaneOffHeight { get; set; }
        double LaneHeight { get; set; }
        double LaneSpace { get; set; }
        double TrackHeight { get; set; }
        double TrackSpace { get; set; }

        /// <summary>
        /// TrackNames and Markers are get-only, so callers work with the returned instances and
        /// cannot assign new ones through this interface.
        /// </summary>
        string[] TrackNames { get; }

        double InnerMargin { get; set; }
        double TickTextSpace { get; set; }
        FontFamily ScaleTextFontFamily { get; set; }
        FontStyle ScaleTextFontStyle { get; }
        FontWeight ScaleTextFontWeight { get; }
        FontStretch ScaleTextFontStretch { get; }
        double ScaleTextFontSize { get; set; }

        RollMap.nqRollMapMarkerCollection Markers { get; }

        /// <summary>
        /// These are get-only layout values, and nothing in this interface lets a caller set them
        /// directly.
        /// </summary>
        double lanesStart { get; }
        double lanesStop { get; }
        double tracksStart { get; }
        double tracksStop { get; }
        double topTextOffset { get; }
        double bottomTextOffset { get; }
        double rollMapHeight { get; }




        double VirtualX { get; }
        double VirtualWidth { get; }
        double CurrentDefectSize { get; }


        /// <summary>
        /// Fill is the only brush, colour or pen in this interface that has no matching change
        /// event.
        /// </summary>
        Brush Fill { get; set; }

        Brush DefectBrush { get; set; }
        Brush AcceptedDefectBrush { get; set; }
        double AcceptedDefectHeight { get; set; }
        double AcceptedDefectHeightHalf { get;}
        Brush LaneWasteBrush { get; set; }
        Brush LaneOffBrush { get; set; }
        Brush LaneBrush { get; set; }
        Brush LaneDisabledBrush { get; set; }
        Brush LaneSelectedBrush { get; set; }
        Brush LaneDisabledSelectedBrush { get; set; }
        Brush TrackBrush { get; set; }
        Color InspectionOffColor { get; set; }
        Color UserWasteColor { get; set; }
        Color UserWasteSelectedColor { get; set; }

        event Action DefectBrushChanged;
        event Action AcceptedDefectBrushChanged;
        event Action LaneWasteBrushChanged;
        event Action LaneOffBrushChanged;
        event Action LaneBrushChanged;
        event Action LaneDisabledBrushChanged;
        event Action LaneSelectedBrushChanged;
        event Action LaneDisabledSelectedBrushChanged;
        event Action TrackBrushChanged;
        event Action InspectionOffColorChanged;
        event Action UserWasteColorChanged;
        event Action UserWasteSelectedColorChanged;
        event Action FontChanged;


        Brush HoverBrush { get; set; }
        Brush SelectedDefectBrush { get; set; }
        Pen SelectedDefectPen { get; set; }
        Brush SelectedEventBrush { get; set; }

        event Action HoverBrushChanged;
        event Action SelectedDefectBrushChanged;
        event Action SelectedDefectPenChanged;
        event Action SelectedEventBrushChanged;

        /// <summary>
        /// These are the mouse interaction events. Zone and lane handlers receive both the newly
        /// selected item and the newly unselected one.
        /// </summary>
        event DefectFocusEventHandler DefectFocused;
        event DefectSelectionEventHandler DefectClicked;
        event EventSelectionEventHandler EventClicked;
        event UserWasteZoneSelectionEventHandler UserWasteZoneClicked;
        event UserIgnoreZoneSelectionEventHandler UserIgnoreZoneClicked;
        event LaneSelectionEventHandler LaneClicked;
        event ReleaseEventHandler EvtReleased;

        /// <summary>
        /// IsDraggingSelectionRect and IsDraggingSelectionEnabled are read-only, while callers can
        /// switch the four per-mode dragging flags below.
        /// </summary>
        bool IsDraggingSelectionRect { get; }

        bool IsDraggingSelectionEnabled { get; }
        bool IsDraggingZoomEnabled { get; set; }
        bool IsDraggingUserWasteZoneEnabled { get; set; }
        bool IsDraggingUserIgnoreZoneEnabled { get; set; }
        bool IsDraggingLaneEnabled { get; set; }
    }
    /// <summary>
    /// Read-only state view with no change events, so readers have to query it again to see
    /// updates. CurrentDefectSize, VirtualWidth and the four IsDragging flags match members of the
    /// configuration interface in name and type, so a single public property in a class that
    /// implements both interfaces satisfies both.
    /// </summary>
    public interface IWpfRollMapControlState
    {
        double CurrentDefectSize { get; }
        double VirtualWidth { get; }
        double hsMaximum { get; }

        double XScaleFactor { get; }
        double Maximum { get; }
        double Minimum { get; }

        bool IsDraggingZoomEnabled { get; }
        bool IsDraggingUserWasteZoneEnabled { get; }
        bool IsDraggingUserIgnoreZoneEnabled { get; }
        bool IsDraggingLaneEnabled { get; }

        bool IsCreateWebUserWasteZones { get; }

        bool HasSelectedUserWasteZones { get; }
        bool HasSelectedUserIgnoreZones { get; }

    }
}
