/*
 * Runs a WPF rewinder window in which the operator picks a roll ticket, and loads that roll's
 * defect file, optional binary data and optional workflow into one static DefectsData that the
 * roll map presents. After the operator syncs the map to a selected defect while the machine is
 * stopped, production signals and next-defect events decide which defect is selected, and the skip
 * command toggles a defect's accepted state. A background data-viewing thread takes tasks from
 * SequentialTasks.ConcurrentTasksQLink and pushes defect images to the minimap and a separate zoom
 * window through the dispatcher. Global production and system events are subscribed in the
 * constructor and unsubscribed in OnClosing once the roll map's background worker has completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TubeBase;
using TubeBase.Production;
using TubeBase.RollMapOffline;
using TubeBase.SystemQueues;
using TubeContracts.Rollmap;
using TubeLog;
using TubeRecorder.DefectFile;
using TubeStorage;
using TubeStorage.Binary;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects.Workflow;
using TubeSystem.Workflow;
using TubeSystem.Workflow.DirectoryQueues;
using TubeUtilities.IO;
using TubeWpfControls.Commands;
using TubeWpfControls.RollMap;
using TubeWpfControls.Zoom;
using Debugger = System.Diagnostics.Debugger;

namespace TubeWpfControls.Workflow
{
	public partial class WPFQLinkRewinder : Window, INotifyPropertyChanged, IHasSyncBackgroundWorker, nqIDefectsPresenter
	{
		/// <summary>
		/// Key of a window resource that must hold a Visibility value, or the cast in
		/// SimpleHandlerCommand_Executed throws.
		/// </summary>
		private const string debugVisibleResourceName = "DebugVisible";

		/// <summary>
		/// Upper bound applied both in the ActiveLanes setter and in its change callback; setting
		/// 25 stores and forwards 20.
		/// </summary>
		private const int RollMapMaxActiveLanes = 20;

		/// <summary>
		/// Static, so all instances share it; it is rebuilt by BitmapPaletteSetup in every
		/// constructor and used to render 8-bit defect masks.
		/// </summary>
		private static BitmapPalette defectOverlayBitmapPalette;

		protected static nqDefectPresentersRegistrar defectPresentersRegistrarInstance;

		protected static nqBookmarksPresentersRegistrar bookmarksPresentersRegistrarInstance;

		/// <summary>
		/// Static and created lazily by DefectsDataInstance. Some members read this field directly,
		/// which works because the constructor reads the property before those members can run.
		/// </summary>
		protected static DefectsData defectsDataInstance;

		/// <summary>
		/// Read once at type initialization, through reflection on non-public SystemParameters
		/// properties; used for every bitmap created in invoke_AssignDefectImage.
		/// </summary>
		private static readonly int DpiX = SystemParametersDpiX;

		private static readonly int DpiY = SystemParametersDpiY;

		public static readonly DependencyProperty CurrentRollProperty = DependencyProperty.Register("CurrentRoll", typeof(RollTicket), typeof(WPFQLinkRewinder), new PropertyMetadata(RollTicket.Dummy));

		public static readonly DependencyProperty MachineStoppedProperty = DependencyProperty.Register("MachineStopped", typeof(bool), typeof(WPFQLinkRewinder), new PropertyMetadata(false));

		/// <summary>
		/// Changes invalidate measure, arrange and render, and ActiveLanesCallback forwards the
		/// clamped value to the roll map.
		/// </summary>
		public static readonly DependencyProperty ActiveLanesProperty = DependencyProperty.Register("ActiveLanes", typeof(int), typeof(WPFQLinkRewinder), new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender, ActiveLanesCallback));

		private TubeRecorder.DefectFile.nqDefectFile defectFileR;

		/// <summary>
		/// When true the Close button really closes the window; otherwise it only hides it and
		/// raises OnHide.
		/// </summary>
		private bool fullShutDown;

		/// <summary>
		/// Set true only at the end of SyncRollMap and cleared on unload and on load. It gates
		/// timer-driven selection, stop/start selection, threshold recalculation and the skip
		/// command.
		/// </summary>
		private bool isInSync;

		/// <summary>
		/// Static stop flag for the data-viewing loop; FinishDataViewingThread sets it and
		/// CreateDataViewingThread resets it.
		/// </summary>
		private static bool finishDataViewingThread = false;

		private Thread dataViewingThread;

		private nQLinkDynamicRollMapProcessingClass dynamicRollMapProcessingClass;

		public RewinderImageBuffer imageBuffers;

		private nqDynamicWriteableBitmap defectMaskImage;

		private nqDynamicWriteableBitmap defectImage;

		private nqDynamicWriteableBitmap referenceImage;

		private WPFRewinderGetRollDialog getRollDialog;

		public DefectFileChangedEventDelegate DefectFileChangedEvent;

		public TargetSyncedDelegate EventTargetSynced;

		public TargetSyncedDelegate EventTargetReSynced;

		public RollLoadedDelegate RollLoaded;

		public Action RollUnloaded;

		public SkipDefectDelegate SkipDefect;

		protected readonly SelectedDefectEntry SelectedDefectEntry = new SelectedDefectEntry();

		/// <summary>
		/// RepeatID of the last reached signal. Written under signalLock by the signal handler, and
		/// compared with the roll map position or used to select the defect at a stop.
		/// </summary>
		private int lastReachedSignalPosition;

		protected readonly RewinderSyncInfo syncInfo = new RewinderSyncInfo();

		/// <summary>
		/// Roll map files are searched under Root/RelativeDirectory/rollmap of these queues.
		/// </summary>
		private RewinderRollTicketQueues rollTicketQueues = new RewinderRollTicketQueues(TubeSystem.nqDirectory.BasePath);

		private DispatcherTimer UpdateDefectImageTimer;

		private nqWpfZoomImageViewWindow imageViewWindow;

		private object signalLock = new object();

		/// <summary>
		/// Guards lastReachedNextEntry and newEntryReached, which NextDefectReached hands over to
		/// UpdateNextDefectImage.
		/// </summary>
		private object nextEntryLock = new object();

		private bool newEntryReached;

		private SelectedDefectEntry lastReachedNextEntry = new SelectedDefectEntry();

		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// The worker belongs to the roll map; OnClosing reads its Completed state to decide
		/// whether closing may proceed.
		/// </summary>
		public SyncBackgroundWorker backgroundWorker => ((IHasSyncBackgroundWorker)rollMap).backgroundWorker;

		public void StopWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).StopWorker();
			// After the roll map's worker is stopped, this window is registered with the worker as
			// close-pending.
			backgroundWorker.SetClosePendig(this);
		}

		public void StartWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).StartWorker();
		}

		public void PauseWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).PauseWorker();
		}

		public void ResumeWorker()
		{
			((IHasSyncBackgroundWorker)rollMap).ResumeWorker();
		}

		/// <summary>
		/// The explicit interface member forwards the given data, while the public overload always
		/// forwards the shared DefectsDataInstance.
		/// </summary>
		void nqIDefectsPresenter.NotifyUpdate(DefectsData defectsData, NotifyAction notifyAction)
		{
			rollMap.NotifyUpdate(defectsData, notifyAction);
		}

		public void NotifyUpdate(NotifyAction notifyAction)
		{
			rollMap.NotifyUpdate(DefectsDataInstance, notifyAction);
		}

		public event Action OnHide;

		/// <summary>
		/// Created on first read with the two lazily created registrars, so reading it also creates
		/// them.
		/// </summary>
		public DefectsData DefectsDataInstance
		{
			get
			{
				if (defectsDataInstance == null)
				{
					return defectsDataInstance = new DefectsData(DefectPresentersRegistrarInstance, BookmarksPresentersRegistrarInstance);
				}
				return defectsDataInstance;
			}
		}

		public static nqDefectPresentersRegistrar DefectPresentersRegistrarInstance
		{
			get
			{
				if (defectPresentersRegistrarInstance == null)
				{
					return defectPresentersRegistrarInstance = new nqDefectPresentersRegistrar();
				}
				return defectPresentersRegistrarInstance;
			}
		}

		protected static nqBookmarksPresentersRegistrar BookmarksPresentersRegistrarInstance
		{
			get
			{
				if (bookmarksPresentersRegistrarInstance == null)
				{
					return bookmarksPresentersRegistrarInstance = new nqBookmarksPresentersRegistrar();
				}
				return bookmarksPresentersRegistrarInstance;
			}
		}

		/// <summary>
		/// DpiX reads the non-public DpiX property, and DpiY reads the non-public Dpi property.
		/// </summary>
		public static int SystemParametersDpiX => (int)typeof(SystemParameters).GetProperty("DpiX", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);

		public static int SystemParametersDpiY => (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);

		public ActionCommand SelectNextDefectCommand { get; private set; }

		public ActionCommand SelectPreviousDefectCommand { get; private set; }

		public ActionCommand SyncRollMapCommand { get; private set; }

		public ActionCommand SkipSelectedDefectCommand { get; private set; }

		/// <summary>
		/// Flips Visible to Collapsed; any other value, Hidden included, becomes Visible.
		/// </summary>
		private void SimpleHandlerCommand_Executed(object sender, object e)
		{
			if ((Visibility)Resources[debugVisibleResourceName] == Visibility.Visible)
			{
				Resources[debugVisibleResourceName] = Visibility.Collapsed;
			}
			else
			{
				Resources[debugVisibleResourceName] = Visibility.Visible;
			}
		}

		public RollTicket CurrentRoll
		{
			get
			{
				return (RollTicket)GetValue(CurrentRollProperty);
			}
			set
			{
				SetValue(CurrentRollProperty, value);
			}
		}

		public bool MachineStopped
		{
			get
			{
				return (bool)GetValue(MachineStoppedProperty);
			}
			set
			{
				SetValue(MachineStoppedProperty, value);
			}
		}

		public int ActiveLanes
		{
			get
			{
				return (int)GetValue(ActiveLanesProperty);
			}
			set
			{
				// Clamped here and again in ActiveLanesCallback, because bindings and direct
				// SetValue calls bypass this CLR setter.
				SetValue(ActiveLanesProperty, Math.Min(value, RollMapMaxActiveLanes));
			}
		}

		private static void ActiveLanesCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (!(d is WPFQLinkRewinder rewinder))
			{
				return;
			}
			rewinder.rollMap.ActiveLanes = Math.Min((int)e.NewValue, RollMapMaxActiveLanes);
		}

		private void UpdateDefectImageTimerSetup()
		{
			// Fires every 500 ms at background priority on the creating thread's dispatcher,
			// enabled at once, and polls UpdateNextDefectImage.
			UpdateDefectImageTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500.0), DispatcherPriority.Background, UpdateDefectImageTimer_Tick, Dispatcher.CurrentDispatcher)
			{
				IsEnabled = true
			};
		}

		private void UpdateDefectImageTimer_Tick(object sender, EventArgs e)
		{
			UpdateNextDefectImage();
		}

		/// <summary>
		/// The commands are plain properties without change notification, so they are created after
		/// DataContext is set but before InitializeComponent, so XAML bindings find them.
		/// </summary>
		public WPFQLinkRewinder(RewinderImageBuffer aImageBuffers, int retroSpectRatio, bool machineStopped, bool shutdown)
		{
			imageBuffers = aImageBuffers;
			base.DataContext = this;
			MachineStopped = machineStopped;
			fullShutDown = shutdown;
			// Previous, next and sync are enabled only while the machine is stopped and a defect
			// is selected, that is, its DefectPosition is at least 0.
			SelectPreviousDefectCommand = new ActionCommand(delegate
			{
				SelectPreviousDefect(selectAccepted: true);
			}, (object p) => MachineStopped && SelectedDefectEntry.DefectPosition >= 0.0);
			SelectNextDefectCommand = new ActionCommand(delegate
			{
				SelectNextDefect(selectAccepted: true);
			}, (object p) => MachineStopped && SelectedDefectEntry.DefectPosition >= 0.0);
			SyncRollMapCommand = new ActionCommand(delegate
			{
				SyncRollMap();
			}, (object p) => MachineStopped && SelectedDefectEntry.DefectPosition >= 0.0);
			// Enabled only after a sync, for a not-accepted defect ahead of the current position.
			// With position 120, a defect at 130 enables it and a defect at 110 does not.
			SkipSelectedDefectCommand = new ActionCommand(delegate
			{
				SkipSelectedDefect();
			}, (object p) => isInSync && SelectedDefectEntry.IsNotAccpeted && SelectedDefectEntry.DefectPosition > defectsDataInstance.Position);
			InitializeComponent();
			// Without a debugger the window becomes borderless and maximized at the origin, and
			// the Activated handler also makes it topmost.
			if (!Debugger.IsAttached)
			{
				base.Left = 0.0;
				base.Top = 0.0;
				base.WindowStyle = WindowStyle.None;
				base.WindowState = WindowState.Maximized;
			}
			// The roll map is registered as presenter before the timer starts, so timer and event
			// handlers always find a configured map.
			BitmapPaletteSetup();
			RollMapSetup(retroSpectRatio);
			ZoomViewWindowSetup();
			GetRollDialogSetup();
			UpdateDefectImageTimerSetup();
			base.Activated += WpfQLinkWindow_Activated;
			base.Closing += WpfQLinkWindow_Closing;
			// Production events may arrive off the UI thread. The next-defect and machine-stopped
			// handlers therefore post their work to the dispatcher.
			DefectsDataInstance.NextDefectReached += DefectsDataInstance_NextDefectReached;
			GD.Production.MachineStoppedStateChanged += Production_MachineStoppedStateChanged;
			GD.Production.qFinalStop.EvtReachedSignal += SignalQueue_ReachedSignal;
			GD.Production.qDefects.EvtReachedSignal += SignalQueue_ReachedSignal;
			GD.SystemProvider.RewinderRetroSpectChanged += SystemProvider_RewinderRetroSpectChanged;
			GD.SystemProvider.CameraToDefectChanged += SystemProvider_PlacementPositionChangedEvent;
			GD.SystemProvider.TargetPositionChanged += SystemProvider_PlacementPositionChangedEvent;
		}

		private void ButtonRollMapZoomOut_Click(object sender, RoutedEventArgs e)
		{
			rollMap.ZoomOut();
		}

		private void ButtonRollMapZoom100_Click(object sender, RoutedEventArgs e)
		{
			rollMap.Zoom100();
		}

		private void ButtonRollMapZoomIn_Click(object sender, RoutedEventArgs e)
		{
			rollMap.ZoomIn();
		}

		/// <summary>
		/// The dialog is created once in GetRollDialogSetup and shown again on each click.
		/// </summary>
		private void ButtonLoadWorkflow_Click(object sender, RoutedEventArgs e)
		{
			if (getRollDialog != null)
			{
				getRollDialog.Show();
				getRollDialog.Activate();
			}
		}

		private void ButtonSyncBackward_Click(object sender, RoutedEventArgs e)
		{
		}

		private void ButtonSyncForward_Click(object sender, RoutedEventArgs e)
		{
		}

		private void ButtonFreezeRollMap_Click(object sender, RoutedEventArgs e)
		{
			rollMap.FreezeToggle(false);
		}

		/// <summary>
		/// When not fully shutting down, both windows are hidden and OnHide lets the owner react,
		/// so the window and its threads stay alive.
		/// </summary>
		private void ButtonClose_Click(object sender, RoutedEventArgs e)
		{
			if (fullShutDown)
			{
				Close();
				return;
			}
			if (imageViewWindow != null)
			{
				imageViewWindow.Visibility = Visibility.Hidden;
			}
			base.Visibility = Visibility.Hidden;
			this.OnHide?.Invoke();
		}

		/// <summary>
		/// Runs only when synced: it recomputes the defect threshold from the current counters and
		/// settings, and raises EventTargetSynced again with the updated syncInfo.
		/// </summary>
		private void SystemProvider_PlacementPositionChangedEvent()
		{
			if (isInSync)
			{
				syncInfo.ReCalculateDefectThreshold(GD.Production.ActiveRollDefectHistory.RepeatCounterTotal, GD.Settings.CurrentCameraToTarget_lines, GD.Settings.CurrentCameraToDefect_lines, GD.Production.DynRepeatHeight.AverageValue);
				EventTargetSynced?.Invoke(defectsDataInstance, syncInfo, CurrentRoll);
			}
		}

		/// <summary>
		/// Timer-driven. It proceeds only when synced, a new entry is pending, and the last reached
		/// signal is behind the map position. Signal 50 with position 60 proceeds; signal 60 with
		/// position 60 returns.
		/// </summary>
		private void UpdateNextDefectImage()
		{
			if (!isInSync || !newEntryReached || lastReachedSignalPosition >= rollMap.Position)
			{
				return;
			}
			SelectedDefectEntry selectedDefectEntry = new SelectedDefectEntry();
			// Copying and clearing the flag under the lock applies each handed-over entry at most
			// once, even if a new one arrives during selection.
			lock (nextEntryLock)
			{
				selectedDefectEntry.CopyFrom(lastReachedNextEntry);
				newEntryReached = false;
			}
			// The map is reselected only when the reached entry differs from the current
			// selection; the requery then updates the commands' enabled state.
			if (selectedDefectEntry.DefectPosition != SelectedDefectEntry.DefectPosition)
			{
				rollMap.SelectDefect(selectedDefectEntry);
				rollMap.UnFreeze(scrollToMaximumPosition: false);
				CommandManager.InvalidateRequerySuggested();
			}
		}

		private void DefectsDataInstance_NextDefectReached(SelectedDefectEntry entry)
		{
			// Posts to the UI thread so the handoff fields are only written there, whatever thread
			// DefectsData raises the event on.
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<SelectedDefectEntry>(NextDefectReached), entry);
		}

		/// <summary>
		/// Overwrites the pending entry, so if several arrive between timer ticks only the latest
		/// is applied.
		/// </summary>
		private void NextDefectReached(SelectedDefectEntry entry)
		{
			lock (nextEntryLock)
			{
				lastReachedNextEntry.CopyFrom(entry);
				newEntryReached = true;
			}
		}

		private void Production_MachineStoppedStateChanged(bool machineStopped)
		{
			base.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action<bool>(MachineStopStart), machineStopped);
		}

		/// <summary>
		/// On a stop the defect at the last reached signal is selected, and on a start the next
		/// not-accepted defect. The requery is needed because three commands depend on
		/// MachineStopped.
		/// </summary>
		private void MachineStopStart(bool p)
		{
			MachineStopped = p;
			if (isInSync)
			{
				SelectedDefectEntry arg = ((!p) ? rollMap.FindAndSelectNextDefect(findAccepted: false) : rollMap.FindAndSelectDefect(lastReachedSignalPosition));
				rollMap.UnFreeze(scrollToMaximumPosition: false);
				nqLog.LogInfo($"MachineStoppedAction: MachineStopped = {p}, foundEntry = {arg}");
			}
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Both the final-stop and the defects queues feed this handler, so the stored value is the
		/// RepeatID of whichever signal was reached last.
		/// </summary>
		private void SignalQueue_ReachedSignal(nqSignalEntry signal, long aCurrentCameraPosition, long aPosition)
		{
			lock (signalLock)
			{
				lastReachedSignalPosition = signal.RepeatID;
			}
			nqLog.LogInfo($"SignalQueue_ReachedSignal: {lastReachedSignalPosition}");
		}

		private void SystemProvider_RewinderRetroSpectChanged(int value)
		{
			rollMap.RetrospectRatio = value;
		}

		/// <summary>
		/// The old roll is unloaded first. The workflow is loaded after the roll map because it
		/// removes accepted defects from the parsed data. Inversion runs last, around the final
		/// Maximum.
		/// </summary>
		private void OfflineRollMapSetup(RollTicket ticketToLoad, string fullPath, bool invert)
		{
			UnloadRoll(fireEvent: false);
			LoadRollMap(ticketToLoad, Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath));
			LoadWorkflow(fullPath, DefectsDataInstance);
			if (invert)
			{
				DefectsDataInstance.InvertEntries(DefectsDataInstance.Maximum, false);
			}
		}

		private void LoadRollMapAndWorkflow(RollTicket ticketToLoad, bool invert)
		{
			// The path has no extension; the .tdf check below decides whether anything is loaded,
			// and a missing file leaves the current roll untouched.
			string rollMapPath = Path.Combine(rollTicketQueues.Root, ticketToLoad.RelativeDirectory, "rollmap");
			rollMapPath = Path.GetFullPath(rollMapPath);
			if (File.Exists(rollMapPath + ".tdf"))
			{
				// CurrentRoll is set before loading because invoke_AssignDefectImage reads its
				// RepeatConfig to decide on rotation.
				CurrentRoll = ticketToLoad.Clone();
				OfflineRollMapSetup(ticketToLoad, rollMapPath, invert);
				this.RollLoaded?.Invoke(ticketToLoad);
				rollMap.NotifyUpdate(DefectsDataInstance, NotifyAction.Update);
				rollMap.Zoom100();
			}
		}

		/// <summary>
		/// Drops the sync, unloads with the RollUnloaded event and resets CurrentRoll to the dummy
		/// ticket; the close flag also closes the dialog.
		/// </summary>
		private void GetRollDialog_RollUnloaded(bool close)
		{
			isInSync = false;
			UnloadRoll(fireEvent: true);
			CurrentRoll = RollTicket.Dummy;
			if (close)
			{
				getRollDialog.Close();
			}
		}

		/// <summary>
		/// Clears only user changes from the workflow, disposes the defect file if it is still
		/// open, and blanks all image targets.
		/// </summary>
		private void UnloadRoll(bool fireEvent)
		{
			rollMap.HideSelectedDefectAndEventVisuals();
			isInSync = false;
			ClearWorkflowDataAndRollData(DefectWorkflowData.ClearWorkflowMode.ClearUserChanges);
			if (defectFileR != null && defectFileR.Mode != TubeRecorder.DefectFile.nqDefectFile.nqDefectFileMode.Closed)
			{
				defectFileR.Dispose();
				defectFileR = null;
			}
			ZoomMinimap.Bitmap = null;
			ZoomMinimap.BitmapOverlay = null;
			ZoomMinimap.WasteInfo = null;
			if (imageViewWindow != null)
			{
				imageViewWindow.Bitmap = null;
				imageViewWindow.BitmapOverlay = null;
				imageViewWindow.WasteInfo = null;
			}
			if (fireEvent)
			{
				RollUnloaded?.Invoke();
			}
		}

		/// <summary>
		/// If the worker has not completed, closing is deferred: the worker is asked to cancel, the
		/// close is cancelled and the window is registered as close-pending. Since base.OnClosing
		/// raises Closing, ShutDownMainWindowThreads and the unsubscriptions happen only on the
		/// completed path.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (!backgroundWorker.Completed)
			{
				backgroundWorker.CancelAsync();
				e.Cancel = true;
				backgroundWorker.SetClosePendig(this);
				return;
			}
			GD.Production.MachineStoppedStateChanged -= Production_MachineStoppedStateChanged;
			GD.Production.qFinalStop.EvtReachedSignal -= SignalQueue_ReachedSignal;
			GD.Production.qDefects.EvtReachedSignal -= SignalQueue_ReachedSignal;
			GD.SystemProvider.RewinderRetroSpectChanged -= SystemProvider_RewinderRetroSpectChanged;
			GD.SystemProvider.CameraToDefectChanged -= SystemProvider_PlacementPositionChangedEvent;
			GD.SystemProvider.TargetPositionChanged -= SystemProvider_PlacementPositionChangedEvent;
			base.OnClosing(e);
		}

		private void WpfQLinkWindow_Activated(object sender, EventArgs e)
		{
			// Topmost is reapplied on every activation, except under a debugger.
			base.Topmost = !Debugger.IsAttached;
		}

		private void WpfQLinkWindow_Closing(object sender, CancelEventArgs e)
		{
			ShutDownMainWindowThreads();
		}

		/// <summary>
		/// The clicked entry is copied into SelectedDefectEntry, which the command predicates read.
		/// The processing class is then asked for that entry's storage indices, along with the
		/// waste mask at its position.
		/// </summary>
		private void rollMap_DefectClicked(SelectedDefectEntry entry)
		{
			SelectedDefectEntry.CopyFrom(entry);
			if (dynamicRollMapProcessingClass != null)
			{
				dynamicRollMapProcessingClass.SelectStorageIndicies(entry.DefectStorageIndex, entry.EventStorageIndex, DefectsDataInstance.GetWasteMask(entry.DefectPosition));
			}
		}

		private void rollMap_LaneClicked(int selected, int unselected)
		{
			DefectsDataInstance.Workflow.SelectLane(selected, unselectOthers: true);
		}

		/// <summary>
		/// Keeps the freeze button's pressed state matching the roll map, including freezes
		/// triggered by RollMap_PreviewMouseDown.
		/// </summary>
		private void RollMap_FreezeChanged(bool isFrozen)
		{
			if (!isFrozen)
			{
				ButtonFreezeRollMap.PressReleaseState = nqWPFPressReleaseButton.State.Released;
			}
			else
			{
				ButtonFreezeRollMap.PressReleaseState = nqWPFPressReleaseButton.State.Pressed;
			}
		}

		/// <summary>
		/// First drains tasks left over from earlier runs, then blocks in GetConsumingEnumerable.
		/// The BreakTask added by FinishDataViewingThread wakes it so the flag check can break out.
		/// Exceptions are logged and handed to nqExceptionHandler, which ends the thread.
		/// </summary>
		[STAThread]
		internal void DataViewingThread()
		{
			try
			{
				while (SequentialTasks.ConcurrentTasksQLink.Count > 0)
				{
					SequentialTask item;
					SequentialTasks.ConcurrentTasksQLink.TryTake(out item);
				}
				while (!finishDataViewingThread)
				{
					foreach (SequentialTask task in SequentialTasks.ConcurrentTasksQLink.GetConsumingEnumerable())
					{
						if (finishDataViewingThread)
						{
							break;
						}
						if (task.TaskType == SequentialTaskType.ShowDefectImageTask)
						{
							if (task is ShowDefectImageTask showDefectImageTask)
							{
								WasteInfo aWasteInfo = new WasteInfo
								{
									RepeatConfig = showDefectImageTask.RollTicket.RepeatConfig,
									WasteMask = showDefectImageTask.WasteMask
								};
								// Offline mode: the image buffers are shown as they currently
								// stand, with a waste mask from the task's roll ticket.
								invoke_SetDefectImage(defectFileR, aIsRollMapOnline: false, aWasteInfo);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				nqLog.LogException(e);
				nqExceptionHandler.HandleException(Dispatcher.CurrentDispatcher.Thread.Name, e);
			}
		}

		/// <summary>
		/// Disposes the processing class and signals the viewing thread, without waiting for it to
		/// end.
		/// </summary>
		protected internal void ShutDownMainWindowThreads()
		{
			if (dynamicRollMapProcessingClass != null)
			{
				dynamicRollMapProcessingClass.Dispose();
			}
			FinishDataViewingThread();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
		}

		internal void FinishDataViewingThread()
		{
			// The flag is set before the BreakTask is queued, so the woken consumer sees it and
			// leaves both loops.
			finishDataViewingThread = true;
			SequentialTasks.ConcurrentTasksQLink.Add(new BreakTask());
		}

		/// <summary>
		/// Throws if the thread does not end within 10000 ms; the field is cleared only after a
		/// successful join.
		/// </summary>
		internal void WaitForFinishDataViewingThread()
		{
			if (dataViewingThread != null)
			{
				FinishDataViewingThread();
				int timeout_ms = 10000;
				if (!ThreadEx.JoinWithPumping(dataViewingThread, timeout_ms))
				{
					throw new InvalidOperationException(string.Format("Data viewing thread is not finished within {0} milliseconds", timeout_ms));
				}
				dataViewingThread = null;
			}
		}

		/// <summary>
		/// Online, the current entry's defect, mask and reference images are first copied into the
		/// buffers; either way the buffers are then rendered.
		/// </summary>
		public void invoke_SetDefectImage(TubeRecorder.DefectFile.nqDefectFile aDefectFile, bool aIsRollMapOnline, WasteInfo wasteInfo)
		{
			if (aIsRollMapOnline)
			{
				aDefectFile.CurrentEntry.AsDefectImageToBuffer(imageBuffers.DefectImageBuffer);
				aDefectFile.CurrentEntry.AsDefectMaskToByteBuffer(imageBuffers.DefectMaskImageBuffer);
				aDefectFile.CurrentEntry.AsReferenceImageToBuffer(imageBuffers.ReferenceImageBuffer);
			}
			invoke_AssignDefectImage(wasteInfo);
		}

		/// <summary>
		/// When called off the UI thread it re-enters itself through a synchronous
		/// Dispatcher.Invoke, so the caller blocks until the bitmaps are assigned. The minimap
		/// shows the reference image and the zoom window shows the defect image, both with the same
		/// mask overlay.
		/// </summary>
		private void invoke_AssignDefectImage(WasteInfo wasteInfo)
		{
			if (base.Dispatcher.CheckAccess())
			{
				// Each buffer renders into its ref bitmap field at the cached DPI, and the sources
				// are read afterwards.
				imageBuffers.DefectMaskImageBuffer.Create8BitIndexedImage(defectOverlayBitmapPalette, ref defectMaskImage, DpiX, DpiY);
				imageBuffers.DefectImageBuffer.CreateBgr32Image(ref defectImage, DpiX, DpiY);
				imageBuffers.ReferenceImageBuffer.CreateBgr32Image(ref referenceImage, DpiX, DpiY);
				BitmapSource bitmapSource = referenceImage.Source;
				BitmapSource bitmapSource2 = defectMaskImage.Source;
				BitmapSource bitmapSource3 = defectImage.Source;
				RepeatConfig repeatConfig = this?.CurrentRoll?.RepeatConfig;
				// All three images are rotated together so the mask overlay stays aligned with
				// both pictures.
				if (repeatConfig != null && repeatConfig.RotateLiveImage)
				{
					bitmapSource = RotateBitmap(bitmapSource);
					bitmapSource2 = RotateBitmap(bitmapSource2);
					bitmapSource3 = RotateBitmap(bitmapSource3);
				}
				ZoomMinimap.Bitmap = bitmapSource;
				ZoomMinimap.BitmapOverlay = bitmapSource2;
				ZoomMinimap.WasteInfo = wasteInfo;
				if (imageViewWindow != null)
				{
					imageViewWindow.Bitmap = bitmapSource3;
					imageViewWindow.BitmapOverlay = bitmapSource2;
					imageViewWindow.WasteInfo = wasteInfo;
				}
			}
			else
			{
				base.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate
				{
					invoke_AssignDefectImage(wasteInfo);
				});
			}
		}

		/// <summary>
		/// A 180 degree rotation mirrors both axes, so a pixel at (x, y) moves to (width-1-x,
		/// height-1-y).
		/// </summary>
		private static BitmapSource RotateBitmap(BitmapSource source)
		{
			TransformedBitmap transformedBitmap = new TransformedBitmap();
			transformedBitmap.BeginInit();
			transformedBitmap.Source = source;
			transformedBitmap.Transform = new RotateTransform(180.0);
			transformedBitmap.EndInit();
			source = transformedBitmap;
			return source;
		}

		private void BitmapPaletteSetup()
		{
			// Builds 256 entries: indices 0 to 254 are fully transparent and index 255 is red, so
			// only mask bytes equal to 255 are visible.
			List<System.Windows.Media.Color> list = new List<System.Windows.Media.Color>(256);
			list.AddRange(Enumerable.Repeat(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), 255));
			list.Add(Colors.Red);
			defectOverlayBitmapPalette = new BitmapPalette(list);
		}

		/// <summary>
		/// Dragging edits and user waste-zone creation are disabled. The roll map is registered as
		/// both the defect presenter and a bookmark presenter, and any mouse press freezes its
		/// scrolling.
		/// </summary>
		private void RollMapSetup(int retroSpectRatio)
		{
			rollMap.IsDraggingZoomEnabled = false;
			rollMap.IsDraggingUserWasteZoneEnabled = false;
			rollMap.IsDraggingUserIgnoreZoneEnabled = false;
			rollMap.IsDraggingLaneEnabled = false;
			rollMap.IsCreateWebUserWasteZones = false;
			rollMap.DefectClicked += rollMap_DefectClicked;
			rollMap.LaneClicked += rollMap_LaneClicked;
			rollMap.FreezeChanged += RollMap_FreezeChanged;
			rollMap.PreviewMouseDown += RollMap_PreviewMouseDown;
			rollMap.RetrospectRatio = retroSpectRatio;
			DefectPresentersRegistrarInstance.Presenter = rollMap;
			BookmarksPresentersRegistrarInstance.RegisterPresenter(rollMap);
		}

		/// <summary>
		/// The zoom window is created once. Its Closing is cancelled and turned into hiding, and a
		/// click on the minimap shows it again.
		/// </summary>
		private void ZoomViewWindowSetup()
		{
			imageViewWindow = new nqWpfZoomImageViewWindow();
			imageViewWindow.SetWindowLocation();
			ZoomMinimap.ZoomPartViewer = imageViewWindow.Viewer;
			imageViewWindow.Closing += ImageViewWindow_Closing;
			ZoomMinimap.MouseDown += ZoomMimimap_MouseDown;
		}

		/// <summary>
		/// The dialog lists tickets from the Sealed queue; a selection calls LoadRollMapAndWorkflow
		/// and an unload calls GetRollDialog_RollUnloaded.
		/// </summary>
		private void GetRollDialogSetup()
		{
			getRollDialog = new WPFRewinderGetRollDialog(rollTicketQueues.Sealed)
			{
				Title = "Select Roll",
				Topmost = true
			};
			getRollDialog.RollSelected += LoadRollMapAndWorkflow;
			getRollDialog.RollUnloaded += GetRollDialog_RollUnloaded;
		}

		private void RollMap_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			rollMap.Freeze(freeze: true, scrollToMaximum: false);
		}

		private void ZoomMimimap_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (imageViewWindow != null && imageViewWindow.Visibility != Visibility.Visible)
			{
				imageViewWindow.Visibility = Visibility.Visible;
			}
		}

		private void ImageViewWindow_Closing(object sender, CancelEventArgs e)
		{
			e.Cancel = true;
			imageViewWindow.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Position and Maximum are reset to 0 before the workflow and defect data are cleared.
		/// </summary>
		private void ClearWorkflowDataAndRollData(DefectWorkflowData.ClearWorkflowMode aClearWorkflowMode)
		{
			rollMap.Position = 0.0;
			rollMap.Maximum = 0.0;
			DefectsDataInstance.Workflow.Clear(aClearWorkflowMode);
			ClearDefectsData();
		}

		private void ClearDefectsData()
		{
			DefectsDataInstance.Clear();
		}

		private void CreateDataViewingThread()
		{
			if (dataViewingThread == null || dataViewingThread.ThreadState == ThreadState.Stopped || dataViewingThread.ThreadState == ThreadState.Aborted)
			{
				finishDataViewingThread = false;
				dataViewingThread = new Thread(delegate()
				{
					DataViewingThread();
				})
				{
					Name = "QLink Data Viewing Thread",
					Priority = ThreadPriority.Normal,
					IsBackground = true
				};
				dataViewingThread.Start();
			}
		}

		/// <summary>
		/// Created on the first load and afterwards only rebound to the new defect file and ticket.
		/// </summary>
		private void CreateRollMapProcessingClass(DefectImageBuffers _imageBuffers, RollTicket _ticket, TubeRecorder.DefectFile.nqDefectFile _defectFile, bool convertMaskToBgra)
		{
			if (dynamicRollMapProcessingClass == null)
			{
				dynamicRollMapProcessingClass = new nQLinkDynamicRollMapProcessingClass(_imageBuffers, _ticket, _defectFile, convertMaskToBgra);
			}
			else
			{
				dynamicRollMapProcessingClass.SetDefectFile(_defectFile, _ticket);
			}
		}

		/// <summary>
		/// The previous file is disposed, the view reset, then the new file opened and parsed. An
		/// optional .tbp file with the same base name is read into the same DefectsData. Buffers
		/// are sized to the file's maximum columns and rows before the thread and processing class
		/// start.
		/// </summary>
		private void LoadRollMap(RollTicket itemToLoad, string directory, string fileName)
		{
			if (defectFileR != null && defectFileR.Mode != TubeRecorder.DefectFile.nqDefectFile.nqDefectFileMode.Closed)
			{
				defectFileR.Dispose();
				defectFileR = null;
			}
			resetZoomView();
			defectFileR = new TubeRecorder.DefectFile.nqDefectFile(directory, fileName, true);
			nqRollMapOffline.ParseRollMap(defectFileR, DefectsDataInstance);
			string tbpFileName = Path.Combine(directory, fileName);
			tbpFileName = Path.ChangeExtension(tbpFileName, ".tbp");
			if (File.Exists(tbpFileName))
			{
				using (FileStream input = new FileStream(tbpFileName, FileMode.Open))
				{
					using (BinaryReader binaryReader = new BinaryReader(input))
					{
						BinaryTypeIO binaryTypeIO = new BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);
						binaryTypeIO.ReadStart(binaryReader);
						((IBinaryAccess)DefectsDataInstance).BinaryRead(binaryTypeIO, binaryReader, 0);
					}
				}
			}
			rollMap.ActiveRoll = itemToLoad;
			rollMap.ActiveLanes = (int)defectFileR.NumberOfActiveLanes;
			rollMap.Maximum = DefectsDataInstance.Maximum;
			DefectsDataInstance.Position = 0.0;
			imageBuffers.UpdateSize((int)defectFileR.MaxColumns, (int)defectFileR.MaxRows);
			isInSync = false;
			CreateDataViewingThread();
			CreateRollMapProcessingClass(imageBuffers, itemToLoad, defectFileR, convertMaskToBgra: false);
		}

		private void LoadWorkflow(string fullPath, DefectsData defectsDataInstance)
		{
			// The workflow file sits next to the roll map with the .wxp extension; if it is absent
			// the parsed data stays as it is.
			fullPath = Path.ChangeExtension(fullPath, ".wxp");
			if (!File.Exists(fullPath))
			{
				return;
			}
			TubeScanWorkflow tubeScanWorkflow = TubeScanWorkflow.LoadFromFile(fullPath);
			DefectWorkflowData defectWorkflowData = DefectWorkflowData.LoadDefectsDataFromFile(fullPath);
			// For each of 32 lanes, loaded defects whose DefectPosition matches an accepted defect
			// in that lane are removed. An accepted defect at 120 in lane 3 removes every lane-3
			// defect at 120.
			for (int i = 0; i < 32; i++)
			{
				List<LaneError> acceptedDefects = defectWorkflowData.AcceptedDefects[i];
				List<LaneError> list = defectsDataInstance.Defects[i];
				IEnumerable<LaneError> toRemove = from d in list
					where (from o in acceptedDefects
						select o.DefectPosition).Contains(d.DefectPosition)
					select d;
				list.RemoveAll((LaneError t) => toRemove.Contains(t));
			}
			// Accepted data, user waste zones and disabled lanes are applied after the removal, so
			// the workflow refers to the pruned lists.
			defectsDataInstance.Workflow.AssignData(defectWorkflowData);
			defectsDataInstance.Workflow.SetUserWasteZones(tubeScanWorkflow.UserWasteZones);
			defectsDataInstance.Workflow.DisableLanes(tubeScanWorkflow.UserDisabledLanes);
		}

		private void SelectNextDefect(bool selectAccepted)
		{
			rollMap.FindAndSelectNextDefect(SelectedDefectEntry, selectAccepted);
		}

		private void SelectPreviousDefect(bool selectAccepted)
		{
			rollMap.FindAndSelectPreviousDefect(SelectedDefectEntry, true);
		}

		private void resetZoomView()
		{
			ZoomMinimap.Bitmap = null;
			ZoomMinimap.BitmapOverlay = null;
			ZoomMinimap.WasteInfo = null;
			if (imageViewWindow != null)
			{
				imageViewWindow.Bitmap = null;
				imageViewWindow.BitmapOverlay = null;
				imageViewWindow.WasteInfo = null;
			}
		}

		/// <summary>
		/// Captures the counters, the placement settings and the selected defect position into
		/// syncInfo. Entries are shifted by RepeatOffset across the lane count, the position is set
		/// to TubeScanRepeatIndex, and Maximum is extended by the same offset.
		/// </summary>
		private void SyncRollMap()
		{
			rollMap.HideSelectedDefectAndEventVisuals();
			syncInfo.CaptureSyncData(GD.Statistic.AccumulatedLines0, GD.Settings.CurrentCameraToTarget_lines, GD.Settings.CurrentCameraToDefect_lines, GD.Production.ActiveRollDefectHistory.RepeatCounterTotal, SelectedDefectEntry.DefectPosition, GD.Production.DynRepeatHeight.AverageValue);
			DefectsDataInstance.ShiftEntries(syncInfo.RepeatOffset, CurrentRoll.RepeatConfig.LaneCount);
			DefectsDataInstance.SetCurrentPosition(invalidateVisual: true, syncInfo.TubeScanRepeatIndex);
			rollMap.ShowAndReplaceSelectedDefectAndEventVisuals(SelectedDefectEntry.Lane, SelectedDefectEntry.DefectPosition);
			rollMap.Maximum += syncInfo.RepeatOffset;
			// The first sync raises EventTargetSynced and later ones EventTargetReSynced; the
			// choice is made before isInSync is set true.
			TargetSyncedDelegate eventTargetSynced = (isInSync ? EventTargetReSynced : EventTargetSynced);
			if (eventTargetSynced != null)
			{
				eventTargetSynced(DefectsDataInstance, syncInfo, CurrentRoll);
			}
			rollMap.UnFreeze(scrollToMaximumPosition: false);
			isInSync = true;
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Acts only if a SkipDefect handler exists and returns true. ToggleDefect returns the new
		/// state; a decided state refreshes all presenters and the selection visual, then moves on
		/// to the next not-accepted defect.
		/// </summary>
		private void SkipSelectedDefect()
		{
			if (SkipDefect?.Invoke(SelectedDefectEntry) == true)
			{
				SelectedDefectEntry.State = defectsDataInstance.ToggleDefect(SelectedDefectEntry, rollMap.ActiveLanes);
				if (SelectedDefectEntry.State != DefectAcceptedState.Undecided)
				{
					defectsDataInstance.ExternalUpdateAllPresenters();
					rollMap.ResizeDefectSelectionVisual(SelectedDefectEntry);
					SelectNextDefect(selectAccepted: false);
					rollMap.UnFreeze(scrollToMaximumPosition: false);
				}
			}
		}

		public delegate void DefectFileChangedEventDelegate(TubeRecorder.DefectFile.nqDefectFile df);

		public delegate double GetDouble();

		public delegate int GetInt();

		public delegate long GetLong();

		public delegate void RollLoadedDelegate(RollTicket roll);

		public delegate bool SkipDefectDelegate(SelectedDefectEntry defect);

		/// <summary>
		/// Carries the shifted data, the captured sync values and the current roll to the sync and
		/// resync listeners.
		/// </summary>
		public delegate void TargetSyncedDelegate(DefectsData defectsData, RewinderSyncInfo synchronisationEntry, RollTicket roll);
	}
}
