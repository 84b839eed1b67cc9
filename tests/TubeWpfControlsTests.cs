using System.Collections.Generic;
using TubeSystem.Objects;
using TubeWpfControls;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The values TubeSystem and TubeWpfControls share. The roll map's WPF classes do not load under Mono, so only
  /// the names both sides must agree on are checked here, through TubeSystem's own calls.
  /// </summary>
  public class TubeWpfControlsTests
  {
    private class RecordingPresenter : nqIDefectsPresenter
    {
      public readonly List<NotifyAction> Actions = new List<NotifyAction>();
      public void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction) { Actions.Add(aNotifyAction); }
    }

    [Fact]
    public void DefectsDataNotificationsArriveUnderTheNamesTheRollMapHandles()
    {
      var presenter = new RecordingPresenter();
      var data = new DefectsData(new nqDefectPresentersRegistrar { Presenter = presenter }, new nqBookmarksPresentersRegistrar());

      data.AddLaneDefect(0, 3);
      data.IncrementCurrentPositionAndMaximum(true);
      data.SetCurrentPosition(true, 2);
      data.Clear();

      Assert.Equal(new[] { NotifyAction.Update, NotifyAction.AddDefect, NotifyAction.AddEvent, NotifyAction.InspectionPause, NotifyAction.InspectionResume }, presenter.Actions.ToArray());
      // TubeScan stops the rewinder's map with StopUpdate, which the map handles as StopInspection.
      Assert.Equal(NotifyAction.StopInspection, NotifyAction.StopUpdate);
    }

    [Fact]
    public void ToggleOfADefectInNeitherListIsTheUndecidedTheRewinderTests()
    {
      var data = new DefectsData(new nqDefectPresentersRegistrar(), new nqBookmarksPresentersRegistrar());
      data.AddLaneDefect(0, 3);
      SelectedDefectEntry found = data.FindDefect(3, 1);

      Assert.NotEqual(DefectAcceptedState.Undecided, data.ToggleDefect(found, 1));
      Assert.Equal(DefectAcceptedState.Undecided, data.ToggleDefect(new SelectedDefectEntry(new LaneError(), 0), 1));
    }

    [Fact]
    public void CloseActionsTubeScanSetsAreTheOnesTheRollMapWindowKnows()
    {
      // TubeScan closes the roll map window with Close, hides it with Collapse and keeps it with
      // DoNotCloseJustMinimize, the window's default.
      Assert.Equal(new[] { CloseAction.ReallyClose, CloseAction.OnlyHide, CloseAction.DrawIconized },
        new[] { CloseAction.Close, CloseAction.Collapse, CloseAction.DoNotCloseJustMinimize });
    }
  }
}
