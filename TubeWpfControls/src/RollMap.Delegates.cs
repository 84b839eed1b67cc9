/*
 * Shared callback signatures and small enums for the roll map: click, focus, selection and zone
 * notifications, close behaviour and selection symbol kinds.
 */
using TubeSystem.Objects;

namespace TubeWpfControls
{
    public delegate void ButtonXYClickDelegate(int x, int y);

    public enum CloseAction
    {
        ReallyClose = 0,
        DrawIconized = 1,
        OnlyHide = 2,
        // The names TubeScan uses for the same actions.
        Close = ReallyClose,
        /// <summary>
        /// These aliases reuse the values 0, 1 and 2, so Enum.ToString on those values may return
        /// either name, and a switch cannot list an alias and its twin as separate cases.
        /// </summary>
        DoNotCloseJustMinimize = DrawIconized,
        Collapse = OnlyHide,
    }

    public delegate void DataStorageSelectionEventHandler(int storageIndex);
    public delegate void DefectFocusEventHandler(int lane, double defectPosition);
    public delegate void DefectSelectionEventHandler(SelectedDefectEntry selectedEntry);
    public delegate void DefinitionEventHandler(DefinitionEventArgs e);
    public delegate void EventFocusEventHandler(int track, double eventPosition);
    /// <summary>
    /// Carries the event coordinates (position, track, event storage index) and the defect
    /// coordinates (lane, defect storage index) in a single call.
    /// </summary>
    public delegate void EventSelectionEventHandler(double errorPosition, int track, int eventStorageIndex, int lane, int defectStorageIndex);
    public delegate void FreezeChangedEventHandler(bool isFrozen);
    public delegate void FreezeEventHandler(bool isFrozen);
    /// <summary>
    /// Passes the lane that became selected and the lane that became unselected together, so a
    /// handler can update both in one step.
    /// </summary>
    public delegate void LaneSelectionEventHandler(int selected, int unselected);
    public delegate void ReleaseEventHandler();

    public enum SelectionSymbol
    {
        None = 0,
        Zoom = 1,
        Waste = 2,
        Ignore = 3,
        AutoWaste = 4,
        AutoWasteScale = 5,
        FilledRectangle = 6,
    }

    public enum SelectionSymbolMode
    {
        None = 0,
        Plus = 1,
        Minus = 2,
    }

    public delegate void UserIgnoreZoneDefinitionEventHandler(UserIgnoreZoneDefinitionEventArgs e);
    public delegate void UserIgnoreZoneSelectionEventHandler(nqUserIgnoreZone selected, nqUserIgnoreZone unselected);
    public delegate void UserWasteZoneDefinitionEventHandler(UserWasteZoneDefinitionEventArgs e);
    public delegate void UserWasteZoneSelectionEventHandler(nqUserWasteZone selected, nqUserWasteZone unselected);
}
