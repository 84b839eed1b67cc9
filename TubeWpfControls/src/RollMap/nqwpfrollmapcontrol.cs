/*
 * Implements a WPF roll map control that draws positions in lanes and extra tracks, with a
 * horizontal scroll bar placed underneath. Most drawing and hit testing is left to tickBar and
 * hScroller. This class holds the configuration (sizes, brushes, colors) and computes the vertical
 * layout of lanes and tracks. It turns scrolling, zooming, freezing and selection-rectangle input
 * into tickBar's VirtualX, VirtualWidth and defect size. Data arrives through
 * NotifyUpdate(DefectsData, NotifyAction), which records Position, Minimum and Maximum and then
 * scrolls, marshalling onto the UI thread with Dispatcher.Invoke when needed. Configuration
 * changes are announced through private Action events behind explicit interface members and
 * through PropertyChanged, and tickBar's input events are filtered and re-raised as this control's
 * public events.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TubeSystem.Objects;
using TubeContracts.Rollmap;


namespace TubeWpfControls.RollMap
{
	public partial class nqWPFRollMapControl : ContentControl, 
		IWpfRollMapControlConfiguraion,
		IWpfRollMapPropertyChanged,
		IWpfRollMapControlState,
		nqIDefectsPresenter,
		IHasSyncBackgroundWorker,
        IDefectBookmarksPresenter
    
	{
        #region IHasSyncBackgroundWorker implementation
        /// <summary>
        /// Every worker member forwards to tickBar's own IHasSyncBackgroundWorker implementation,
        /// so starting, stopping, pausing and resuming act on the worker that tickBar owns;
        /// NotifyUpdate drives them for the inspection-state actions.
        /// </summary>
        SyncBackgroundWorker IHasSyncBackgroundWorker.backgroundWorker
        {
            get { return ((IHasSyncBackgroundWorker)tickBar).backgroundWorker; }
        }

        void IHasSyncBackgroundWorker.StopWorker()
        {
            ((IHasSyncBackgroundWorker)tickBar).StopWorker();
        }

        void IHasSyncBackgroundWorker.StartWorker()
        {
            ((IHasSyncBackgroundWorker)tickBar).StartWorker();
        }

        void IHasSyncBackgroundWorker.PauseWorker()
        {
            ((IHasSyncBackgroundWorker)tickBar).PauseWorker();
        }

        void IHasSyncBackgroundWorker.ResumeWorker()
        {
            ((IHasSyncBackgroundWorker)tickBar).ResumeWorker();
        }
        #endregion

        #region Properties as configured in XAML
        
        /// <summary>
        /// Changing the scale font size or family raises the private FontChanged event, and only
        /// when the value really differs; the font style, weight and stretch below are fixed
        /// read-only values with no setter.
        /// </summary>
        private Double mScaleTextFontSize = 10;
		public Double ScaleTextFontSize
		{
			get { return mScaleTextFontSize; }
			set { if (value!=mScaleTextFontSize) {mScaleTextFontSize = value; if (_fontChanged!=null)_fontChanged();} }
		}
		
		private FontFamily mScaleTextFontFamily = new FontFamily("Courier New Standard");
		public FontFamily ScaleTextFontFamily
		{
			get { return mScaleTextFontFamily; }
			set { if (value!=mScaleTextFontFamily) {mScaleTextFontFamily = value; if (_fontChanged!=null)_fontChanged();} }
		}
		
		readonly FontStyle mScaleTextFontStyle = FontStyles.Normal;
		public FontStyle ScaleTextFontStyle
		{
			get { return mScaleTextFontStyle; }
		}
		
		readonly FontWeight mScaleTextFontWeight = FontWeights.Normal;
		public FontWeight ScaleTextFontWeight
		{
			get { return mScaleTextFontWeight; }
		}
		
		readonly FontStretch mScaleTextFontStretch = FontStretches.Normal;
		public FontStretch ScaleTextFontStretch
		{
			get { return mScaleTextFontStretch; }
		}

        /// <summary>
        /// Reads the scroll bar's rendered height, which WPF leaves at zero until the control has
        /// been laid out.
        /// </summary>
        public double HScrollerHeight
        {
            get { return hScroller.ActualHeight; }
        }
        
        protected LaneArrangement mLaneArrangement;
		public LaneArrangement LaneArrangement
		{
			get { return mLaneArrangement; }
			// A change of arrangement first refreshes the selected defect and event visuals and
			// then raises PropertyChanged(false). ReplaceSelected...Visual receives false here,
			// while ShowAndReplaceSelectedDefectAndEventVisuals passes true.
			set { if (value!=mLaneArrangement) {
						mLaneArrangement = value;
						tickBar.ReplaceSelectedDefectVisual(false);
						tickBar.ReplaceSelectedEventVisual(false);
						if (_PropertyChanged!=null)_PropertyChanged(false);}
				}
		}
		
		/// <summary>
		/// RollDirection decides whether scroller values map straight to VirtualX (LeftRight) or
		/// are mirrored against hScroller.Maximum; see _updateVirtualX and ScrollToMaximum. Its
		/// setter follows the same refresh order as LaneArrangement.
		/// </summary>
		protected RollDirection mRollDirection;
		public RollDirection RollDirection
		{
			get { return mRollDirection; }
			set { if (value!=mRollDirection) {
						mRollDirection = value;
						tickBar.ReplaceSelectedDefectVisual(false);
						tickBar.ReplaceSelectedEventVisual(false);
					if (_PropertyChanged!=null)_PropertyChanged(false);}
				}
		}
		
		/// <summary>
		/// Only forwarded to the scroll bar; no PropertyChanged is raised for it.
		/// </summary>
		protected bool mBookmarksVisibility;
		public bool BookmarksVisibility
		{
			get { return mBookmarksVisibility; }
			set { if (value!=mBookmarksVisibility) {
								mBookmarksVisibility = value;
								hScroller.BookmarksVisibility = mBookmarksVisibility;}
				}
		}
		
        /// <summary>
        /// These defect width limits raise PropertyChanged(false) when changed.
        /// MaxDefectVisualWidth also caps the factor in ZoomSelectionCanvas_RegionDefined: with a
        /// defect size of 10 and a factor of 8 the result would be 80 pixels, over 50, so the
        /// factor becomes 5.
        /// </summary>
        protected int mMaxDefectVisualWidth = 50;
		public Int32 MaxDefectVisualWidth
		{
			get { return mMaxDefectVisualWidth; }
			set { if (value!=mMaxDefectVisualWidth) {mMaxDefectVisualWidth = value; if (_PropertyChanged!=null)_PropertyChanged(false);}}
		}

        protected int mMinDefectVisualWidth = 15;
		public Int32 MinDefectVisualWidth
		{
			get { return mMinDefectVisualWidth; }
			set { if (value!=mMinDefectVisualWidth) {mMinDefectVisualWidth = value; if (_PropertyChanged!=null)_PropertyChanged(false);}}
		}

        protected int mMaxDefectVirtualWidth = 50;
		public Int32 MaxDefectVirtualWidth
		{
			get { return mMaxDefectVirtualWidth; }
			set { if (value!=mMaxDefectVirtualWidth) {mMaxDefectVirtualWidth = value; if (_PropertyChanged!=null)_PropertyChanged(false);}}
		}

        protected int mMinDefectVirtualWidth = 15;
		public Int32 MinDefectVirtualWidth
		{
			get { return mMinDefectVirtualWidth; }
			set { if (value!=mMinDefectVirtualWidth) {mMinDefectVirtualWidth = value; if (_PropertyChanged!=null)_PropertyChanged(false);}}
		}

        protected int mActiveLanes = 0;
		public int ActiveLanes
		{
			get { return mActiveLanes; }
			// The field write, the re-measure, the redistribution of heights over MaxHeight and
			// PropertyChanged(true) happen only on the UI thread. From another thread the setter
			// re-invokes itself through Dispatcher.Invoke, which waits until the UI thread has run
			// it.
			set 
            {
                if (value != mActiveLanes)
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        mActiveLanes = value;
                        InvalidateMeasure();
                        InvalidateArrange();
                        // DistributeRollMapLanesAndSpaces assigns LaneHeight, LaneSpace and
                        // TrackSpace, whose own setters notify before PropertyChanged(true) below
                        // runs.
                        DistributeRollMapLanesAndSpaces(this.MaxHeight);
                        if (_PropertyChanged != null) _PropertyChanged(true);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                ActiveLanes = value;
                            })
                        );
                    }
                }
            }
		}
		
		protected int mExtraTracks = 0;
		public int ExtraTracks
		{
			get { return mExtraTracks; }
			// Uses the same thread handling as ActiveLanes. The track count adds to the lane count
			// in DistributeRollMapLanesAndSpaces, and in bottomTextOffset a count above zero
			// places the track rows below the lanes.
			set 
            {
                if (value != mExtraTracks)
                {
                    if (this.Dispatcher.CheckAccess())
                    {
                        mExtraTracks = value;
                        InvalidateMeasure();
                        InvalidateArrange();
                        DistributeRollMapLanesAndSpaces(this.MaxHeight);
                        if (_PropertyChanged != null) _PropertyChanged(true);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                ExtraTracks = value;
                            })
                        );
                    }
                }
            }
		}
		
		protected int mReservedChars;		
		/// <summary>
		/// Snapshot of tickBar's defect size and virtual window, taken by FreezeCurrentParamaters
		/// when the view freezes and written back by RestoreFrozenValues when it unfreezes.
		/// </summary>
		private double frozenDefectSize;
		private double frozenVirtualX;
		private double frozenVirtualWidth;
		public Int32 ReservedChars
		{
			get { return mReservedChars; }
			// ReservedChars reports a size-affecting change (true), while MinChars below reports
			// false.
			set { if (value!=mReservedChars) {mReservedChars = value; if (_PropertyChanged!=null)_PropertyChanged(true);}}
		}
		
		protected int mMinChars;
		public Int32 MinChars
		{
			get { return mMinChars; }
			set { if (value!=mMinChars) {mMinChars = value; if (_PropertyChanged!=null)_PropertyChanged(false);}}
		}
		
		private string[] mTrackNames = new string[]{"M","E","A"};
		public string[] TrackNames
		{
			get{ return mTrackNames; }
			// Replacing the array raises no change event.
			set { mTrackNames = value; }
		}
		
        protected double mLaneHeight = 10;
        /// <summary>
        /// Track height follows this value through RollMapTrackToLaneRatio. A change therefore
        /// re-measures and raises both the lane and the track brush events instead of
        /// PropertyChanged.
        /// </summary>
        [DefaultValue(10)]
		public double LaneHeight
		{
			get { return mLaneHeight; }
			set { if (value!=mLaneHeight) {
						mLaneHeight = value;
						InvalidateMeasure();
						InvalidateArrange();
						if (_laneBrushChanged!=null) _laneBrushChanged();
						if (_trackBrushChanged!=null) _trackBrushChanged();}
				}
		}
		
		protected double mLaneWasteHeight = 6;
        [DefaultValue(6)]
		public double LaneWasteHeight
		{
			get { return mLaneWasteHeight; }
			// Only LaneWasteBrushChanged is raised; layout is not re-measured.
			set { if (value!=mLaneWasteHeight) {
						mLaneWasteHeight = value;
						if (_laneWasteBrushChanged!=null) _laneWasteBrushChanged();}
				}
		}
		
		/// <summary>
		/// Derived, not stored: with a ratio of 1.0, a lane height of 10 gives a track height of
		/// 10. The public setter below discards the value assigned to it.
		/// </summary>
		double mTrackHeight { get { return mLaneHeight * RollMapTrackToLaneRatio; } }
		public double TrackHeight
		{
			get { return mTrackHeight; }
			set {}
		}
		
		protected double mLaneSpace = 10;
		private bool TrackSpaceOverride = false;
		private double mmTrackSpace = 0;
		/// <summary>
		/// Until TrackSpace is assigned, the track gap is twice the lane space, so a lane space of
		/// 10 gives 20. An assignment, including the one in DistributeRollMapLanesAndSpaces, sets
		/// the override flag, and from then on LaneSpace changes no longer move the track gap.
		/// </summary>
		double mTrackSpace { get { return (TrackSpaceOverride) ? mmTrackSpace : mLaneSpace * 2; } }
		public double TrackSpace
		{
			get { return (TrackSpaceOverride) ? mmTrackSpace : mLaneSpace * 2; }
			set { TrackSpaceOverride = true; mmTrackSpace = value; }
		}
		
        [DefaultValue(10)]
		public double LaneSpace
		{
			get { return mLaneSpace; }
			// A new lane space re-measures and rearranges, then raises PropertyChanged(true),
			// because every lane and track offset depends on it.
			set { if (value!=mLaneSpace) {
						mLaneSpace = value;
						InvalidateMeasure();
						InvalidateArrange();
						if (_PropertyChanged!=null)_PropertyChanged(true);}
				}
		}

		protected double mTickTextSpace = 50;
        [DefaultValue(50)]
		public double TickTextSpace
		{
			get { return mTickTextSpace; }
			set { if (value!=mTickTextSpace) {mTickTextSpace = value; if (_PropertyChanged!=null)_PropertyChanged(true);}}
		}
		
		/// <summary>
		/// The field is zero until OnInitialized assigns 10; changes re-measure and count as
		/// size-affecting.
		/// </summary>
		protected double mInnerMargin;
        [DefaultValue(10)]
		public double InnerMargin
		{
			get { return mInnerMargin; }
			set { if (value!=mInnerMargin) {mInnerMargin = value;
						InvalidateMeasure();
						InvalidateArrange();
						if (_PropertyChanged!=null)_PropertyChanged(true);}
				}
		}


        #endregion

        #region IWpfRollMapControlConfiguraion interface implementation
       
		protected Brush mFill;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		Brush IWpfRollMapControlConfiguraion.Fill
        {
            get { return mFill; }
            // Brush setters freeze the assigned instance. The caller's object becomes immutable
            // from then on and can be read from other threads. A change event fires only when a
            // different reference is assigned; a null brush is stored unfrozen.
            set { if (value != mFill) { mFill = value; if (mFill != null) mFill.Freeze(); if (_PropertyChanged != null) _PropertyChanged(false); } }
        }
		
		/// <summary>
		/// Each configuration change event is a private Action exposed only through an explicit
		/// IWpfRollMapControlConfiguraion member, so a subscriber has to go through that interface.
		/// </summary>
		private event Action _defectBrushChanged;
		event Action IWpfRollMapControlConfiguraion.DefectBrushChanged		   
		{add{_defectBrushChanged+=value;}  remove {_defectBrushChanged-=value;}}	
		
		protected Brush mDefectBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush DefectBrush
		{
			get { return mDefectBrush; }
			set { if (value!=mDefectBrush) {
						mDefectBrush = value;
						if (mDefectBrush!=null)
							mDefectBrush.Freeze();
						if (_defectBrushChanged!=null) _defectBrushChanged();}
				}
		}
		
		private event Action _acceptedDefectBrushChanged;
		event Action IWpfRollMapControlConfiguraion.AcceptedDefectBrushChanged		   
		{add{_acceptedDefectBrushChanged+=value;}  remove {_acceptedDefectBrushChanged-=value;}}	
		
		protected Brush mAcceptedDefectBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush AcceptedDefectBrush
		{
			get { return mAcceptedDefectBrush; }
			set { if (value!=mAcceptedDefectBrush) {
						mAcceptedDefectBrush = value;
						if (mAcceptedDefectBrush!=null)
							mAcceptedDefectBrush.Freeze();
						if (_acceptedDefectBrushChanged!=null) _acceptedDefectBrushChanged();}
				}
		}
		
		protected Double  mAcceptedDefectHeightHalf = 4;
		public Double AcceptedDefectHeightHalf
		{
			// Half of AcceptedDefectHeight. It is recomputed only by that setter, and only when
			// the height actually changes.
			get { return mAcceptedDefectHeightHalf; }
		}
		
		protected Double  mAcceptedDefectHeight = 4;
        [DefaultValue(4)]
		public double AcceptedDefectHeight
		{
			get { return mAcceptedDefectHeight; }
			// Changing the height raises the accepted-defect brush event, so listeners of that
			// event redraw with the new height as well as with a new brush.
			set {if (value!=mAcceptedDefectHeight) {
					mAcceptedDefectHeight = value;
					mAcceptedDefectHeightHalf = mAcceptedDefectHeight/2;
					if (_acceptedDefectBrushChanged!=null) _acceptedDefectBrushChanged();}}
		}

        protected double mLaneOffHeight = 5;
        [DefaultValue(5)]
		public double LaneOffHeight
		{
			get { return mLaneOffHeight; }
			// Only LaneOffBrushChanged is raised, which also covers the height.
			set {if (value!=mLaneOffHeight) {mLaneOffHeight = value; if (_laneOffBrushChanged!=null) _laneOffBrushChanged();}}
		}

		private event Action _laneWasteBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneWasteBrushChanged		   
		{add{_laneWasteBrushChanged+=value;}  remove {_laneWasteBrushChanged-=value;}}	
		
		protected Brush mLaneWasteBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneWasteBrush
		{
			get { return mLaneWasteBrush; }
			set { if (value!=mLaneWasteBrush) {
						mLaneWasteBrush = value;
						if (mLaneWasteBrush!=null)
							mLaneWasteBrush.Freeze();
						if (_laneWasteBrushChanged!=null) _laneWasteBrushChanged();}
				}
		}
		
		private event Action _laneOffBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneOffBrushChanged		   
		{add{_laneOffBrushChanged+=value;}  remove {_laneOffBrushChanged-=value;}}	
		
		protected Brush mLaneOffBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneOffBrush
		{
			get { return mLaneOffBrush; }
			set { if (value!=mLaneOffBrush) {
						mLaneOffBrush = value;
						if (mLaneOffBrush!=null)
							mLaneOffBrush.Freeze();
						if (_laneOffBrushChanged!=null) _laneOffBrushChanged();}
				}
		}

        protected Brush mHoverBrush;
		private event Action _hoverBrushChanged;
		event Action IWpfRollMapControlConfiguraion.HoverBrushChanged		   
		{add{_hoverBrushChanged+=value;}  remove {_hoverBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush HoverBrush
		{
			get { return mHoverBrush; }
			set { if (value!=mHoverBrush) {
						mHoverBrush = value;
						if (mHoverBrush!=null)
							mHoverBrush.Freeze();
						if (_hoverBrushChanged!=null) _hoverBrushChanged();}
				}
		}
		
		private event Action _selectedDefectBrushChanged;
		event Action IWpfRollMapControlConfiguraion.SelectedDefectBrushChanged		   
		{add{_selectedDefectBrushChanged+=value;}  remove {_selectedDefectBrushChanged-=value;}}	

		protected Brush mSelectedDefectBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush SelectedDefectBrush
		{
			get { return mSelectedDefectBrush; }
			set { if (value!=mSelectedDefectBrush) {
						mSelectedDefectBrush = value;
						if (mSelectedDefectBrush!=null)
							mSelectedDefectBrush.Freeze();
						if (_selectedDefectBrushChanged!=null) _selectedDefectBrushChanged();}
				}
		}
		
		private event Action _selectedDefectPenChanged;
		event Action IWpfRollMapControlConfiguraion.SelectedDefectPenChanged		   
		{add{_selectedDefectPenChanged+=value;}  remove {_selectedDefectPenChanged-=value;}}	

		protected Pen mSelectedDefectPen;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Pen SelectedDefectPen
		{
			get { return mSelectedDefectPen; }
			set { if (value!=mSelectedDefectPen) {
						mSelectedDefectPen = value;
						if (mSelectedDefectPen!=null)
							mSelectedDefectPen.Freeze();
						if (_selectedDefectPenChanged!=null) _selectedDefectPenChanged();}
				}
		}
		
		private event Action _selectedEventBrushChanged;
		event Action IWpfRollMapControlConfiguraion.SelectedEventBrushChanged		   
		{add{_selectedEventBrushChanged+=value;}  remove {_selectedEventBrushChanged-=value;}}	

		protected Brush mSelectedEventBrush;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush SelectedEventBrush
		{
			get { return mSelectedEventBrush; }
			set { if (value!=mSelectedEventBrush) {
						mSelectedEventBrush = value;
						if (mSelectedEventBrush!=null)
							mSelectedEventBrush.Freeze();
						if (_selectedEventBrushChanged!=null) _selectedEventBrushChanged();}
				}
		}

        protected Brush mLaneBrush;
		private event Action _laneBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneBrushChanged		   
		{add{_laneBrushChanged+=value;}  remove {_laneBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneBrush
		{
			get { return mLaneBrush; }
			set { if (value!=mLaneBrush) {
						mLaneBrush = value;
						if (mLaneBrush!=null)
							mLaneBrush.Freeze();
						if (_laneBrushChanged!=null) _laneBrushChanged();}
				}
		}
		
		protected Brush mLaneDisabledBrush;
		private event Action _laneDisabledBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneDisabledBrushChanged		   
		{add{_laneDisabledBrushChanged+=value;}  remove {_laneDisabledBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneDisabledBrush
		{
			get { return mLaneDisabledBrush; }
			set { if (value!=mLaneDisabledBrush) {
						mLaneDisabledBrush = value;
						if (mLaneDisabledBrush!=null)
							mLaneDisabledBrush.Freeze();
						if (_laneDisabledBrushChanged!=null) _laneDisabledBrushChanged();}
				}
		}
		
		protected Brush mLaneSelectedBrush;
		private event Action _laneSelectedBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneSelectedBrushChanged		   
		{add{_laneSelectedBrushChanged+=value;}  remove {_laneSelectedBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneSelectedBrush
		{
			get { return mLaneSelectedBrush; }
			set { if (value!=mLaneSelectedBrush) {
						mLaneSelectedBrush = value;
						if (mLaneSelectedBrush!=null)
							mLaneSelectedBrush.Freeze();
						if (_laneSelectedBrushChanged!=null) _laneSelectedBrushChanged();}
				}
		}
		
		protected Brush mLaneDisabledSelectedBrush;
		private event Action _laneDisabledSelectedBrushChanged;
		event Action IWpfRollMapControlConfiguraion.LaneDisabledSelectedBrushChanged		   
		{add{_laneDisabledSelectedBrushChanged+=value;}  remove {_laneDisabledSelectedBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush LaneDisabledSelectedBrush
		{
			get { return mLaneDisabledSelectedBrush; }
			set { if (value!=mLaneDisabledSelectedBrush) {
						mLaneDisabledSelectedBrush = value;
						if (mLaneDisabledSelectedBrush!=null)
							mLaneDisabledSelectedBrush.Freeze();
						if (_laneDisabledSelectedBrushChanged!=null) _laneDisabledSelectedBrushChanged();}
				}
		}

		protected Brush mTrackBrush;
		private event Action _trackBrushChanged;
		event Action IWpfRollMapControlConfiguraion.TrackBrushChanged		   
		{add{_trackBrushChanged+=value;}  remove {_trackBrushChanged-=value;}}	
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Brush TrackBrush
		{
			get { return mTrackBrush; }
			set { if (value!=mTrackBrush) {
						mTrackBrush = value;
						if (mTrackBrush!=null)
							mTrackBrush.Freeze();
						if (_trackBrushChanged!=null) _trackBrushChanged();}
				}
		}
		
		private event Action _inspectionOffColorChanged;
		event Action IWpfRollMapControlConfiguraion.InspectionOffColorChanged		   
		{add{_inspectionOffColorChanged+=value;}  remove {_inspectionOffColorChanged-=value;}}	
		
		protected Color mInspectionOffColor;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Color InspectionOffColor
		{
			get { return mInspectionOffColor; }
			// Colors are value types, so the change event fires only when a channel value differs;
			// no freezing is needed.
			set {if (value!=mInspectionOffColor) {mInspectionOffColor = value;
						if (_inspectionOffColorChanged!=null) _inspectionOffColorChanged();}}
		}
		
		private event Action _userWasteColorChanged;
		event Action IWpfRollMapControlConfiguraion.UserWasteColorChanged		   
		{add{_userWasteColorChanged+=value;}  remove {_userWasteColorChanged-=value;}}	
		
		protected Color mUserWasteColor;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Color UserWasteColor
		{
			get { return mUserWasteColor; }
			set {if (value!=mUserWasteColor) {mUserWasteColor = value;
						if (_userWasteColorChanged!=null) _userWasteColorChanged();}}
		}
		
		private event Action _userWasteSelectedColorChanged;
		event Action IWpfRollMapControlConfiguraion.UserWasteSelectedColorChanged		   
		{add{_userWasteSelectedColorChanged+=value;}  remove {_userWasteSelectedColorChanged-=value;}}	
		
		protected Color mUserWasteSelectedColor;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Color UserWasteSelectedColor
		{
			get { return mUserWasteSelectedColor; }
			set {if (value!=mUserWasteSelectedColor) {mUserWasteSelectedColor = value;
						if (_userWasteSelectedColorChanged!=null) _userWasteSelectedColorChanged();}}
		}

		private event Action _fontChanged;
		event Action IWpfRollMapControlConfiguraion.FontChanged		   
		{add{_fontChanged+=value;}  remove {_fontChanged-=value;}}	

		/// <summary>
		/// The public notification events below are raised by the tickBar and lane-number handlers
		/// near the end of the class, some of them only when no selection rectangle is being
		/// dragged.
		/// </summary>
		private event DefectFocusEventHandler _defectFocused;
		public event DefectFocusEventHandler DefectFocused
		{add{_defectFocused+=value;}  remove {_defectFocused-=value;}}	
		
		private event EventFocusEventHandler _eventFocused;		   
		public event EventFocusEventHandler EventFocused
		{add{_eventFocused+=value;}  remove {_eventFocused-=value;}}	
		
		private event DefectSelectionEventHandler _defectClicked;		   
		public event DefectSelectionEventHandler DefectClicked
		{add{_defectClicked+=value;}  remove {_defectClicked-=value;}}	
		
		private event EventSelectionEventHandler _eventClicked;		   
		public event EventSelectionEventHandler EventClicked
		{add{_eventClicked+=value;}  remove {_eventClicked-=value;}}	
		
		private event UserWasteZoneSelectionEventHandler _userWasteZoneClicked;
		public event UserWasteZoneSelectionEventHandler UserWasteZoneClicked
		{add{_userWasteZoneClicked+=value;} remove {_userWasteZoneClicked-=value;}}
		
		private event UserIgnoreZoneSelectionEventHandler _userIgnoreZoneClicked;
		public event UserIgnoreZoneSelectionEventHandler UserIgnoreZoneClicked
		{add{_userIgnoreZoneClicked+=value;} remove {_userIgnoreZoneClicked-=value;}}
		
		private event LaneSelectionEventHandler _laneClicked;		   
		public event LaneSelectionEventHandler LaneClicked
		{add{_laneClicked+=value;}  remove {_laneClicked-=value;}}	
		
		private event ReleaseEventHandler _evtReleased;		   
		public event ReleaseEventHandler EvtReleased
		{add{_evtReleased+=value;}  remove {_evtReleased-=value;}}	
		void RaiseEvtReleased() { if (_evtReleased!=null) _evtReleased(); }		
		
		/// <summary>
		/// The argument is true when the change affects layout size (lane and track counts, spaces,
		/// margins, reserved characters) and false for appearance-only changes;
		/// mMarkers_PropertyChanged passes its own flag through unchanged.
		/// </summary>
		private event Action<bool> _PropertyChanged;		   
		public event Action<bool>  PropertyChanged
		{add{_PropertyChanged+=value;}  remove {_PropertyChanged-=value;}}		
		
		public event FreezeChangedEventHandler FreezeChanged;      
		#endregion

		bool IWpfRollMapControlConfiguraion.IsDraggingSelectionRect
        { get { return ZoomSelectionCanvas.IsDraggingSelectionRect || WasteSelectionCanvas.IsDraggingSelectionRect || IgnoreSelectionCanvas.IsDraggingSelectionRect; } }
		
		bool IWpfRollMapControlConfiguraion.IsDraggingSelectionEnabled
        { get { return IsDraggingZoomEnabled || IsDraggingUserWasteZoneEnabled || IsDraggingUserIgnoreZoneEnabled || IsDraggingLaneEnabled; } }
		
		public bool IsDraggingZoomEnabled
		{
			get { return ZoomSelectionCanvas.IsDraggingEnabled; }
			set { ZoomSelectionCanvas.IsDraggingEnabled = value; }
		}
		public bool IsDraggingUserWasteZoneEnabled
		{
			get { return WasteSelectionCanvas.IsDraggingEnabled; }
			set { WasteSelectionCanvas.IsDraggingEnabled = value; }
		}
		
		public bool IsDraggingUserIgnoreZoneEnabled
		{
			get { return IgnoreSelectionCanvas.IsDraggingEnabled; }
			set { IgnoreSelectionCanvas.IsDraggingEnabled = value; }
		}
		
		bool isDraggingLaneEnabled;
		public bool IsDraggingLaneEnabled
		{
			get { return isDraggingLaneEnabled; }
			set { isDraggingLaneEnabled = value; }
		}
		
		public bool IsCreateWebUserWasteZones
		{
			// When true, a waste rectangle spans the full height and
			// WasteSelectionCanvas_RegionDefined reports a zone without lane indices. When false,
			// the rectangle's Top and Bottom are resolved into a lane range through
			// tickBar.SelectLaneRange.
			get { return WasteSelectionCanvas.FillHeight; }
			set { WasteSelectionCanvas.FillHeight = value; }
		}
		
		public bool HasSelectedUserIgnoreZones
        { get { return defectsData.Workflow.HasSelectedUserIgnoreZones(); } }
		
		public bool HasSelectedUserWasteZones
        { get { return defectsData.Workflow.HasSelectedUserWasteZones(); } }
		
		public event FreezeEventHandler              FreezeClicked;
		public event UserWasteZoneDefinitionEventHandler UserWasteZoneDefined;
		public event UserIgnoreZoneDefinitionEventHandler UserIgnoreZoneDefined;
		public event UserWasteZoneDefinitionEventHandler UserWasteZoneChanged;
		
		public delegate void ZoomChangedEventHandler(ZoomChangedEventArgs e);
		public event ZoomChangedEventHandler ZoomChanged;
		
		public class ZoomChangedEventArgs
		{
			public readonly int Minimum;
			public readonly int Maximum;
			public readonly bool FullScaleEnabled;
			public ZoomChangedEventArgs(int leftMost, int rightMost, bool fullScaleEnabled)
			{
				// Orders the two bounds so that Minimum is never above Maximum whatever the roll
				// direction: (700, 300) gives 300 and 700.
				Minimum = Math.Min(leftMost, rightMost);
				Maximum = Math.Max(leftMost, rightMost);

				FullScaleEnabled = fullScaleEnabled;
			}
		}

		/// <summary>
		/// Created once in the constructor; its PropertyChanged is forwarded to this control's
		/// PropertyChanged on the UI thread.
		/// </summary>
		protected internal readonly nqRollMapMarkerCollection mMarkers;
		public nqRollMapMarkerCollection	Markers{	get{return mMarkers;} }
		
		public double	CurrentDefectSize				{ get { return tickBar.currentDefectSize; } }
		public double	VirtualWidth					{ get { return tickBar.VirtualWidth; } }
		public double	VirtualX						{ get { return tickBar.VirtualX; } }
		public double   hsMaximum						{ get { return hScroller.Maximum; } }
		/// <summary>
		/// Pixels per position across the full range: a 600-pixel drawing column with Maximum 1200
		/// gives 0.5. A Maximum of zero yields infinity under double division.
		/// </summary>
		public double	XScaleFactor					{ get { return (gr1.ColumnDefinitions[1].ActualWidth / Maximum); } }
		
		/// <summary>
		/// Logical range and current position, set from DefectsData by NotifyUpdate and shifted by
		/// Retrospect; as auto-properties they raise nothing when assigned.
		/// </summary>
		public double	Maximum							{ get; set; }
		public double	Minimum							{ get; set; }
		public double	Position						{ get; set; }
    	
		
		
		public nqWPFTicksPlacement TicksPlacement
		{
			get { return (nqWPFTicksPlacement)GetValue(TicksPlacementProperty); }
			set { SetValue(TicksPlacementProperty, value); }
		}
		/// <summary>
		/// Registered without metadata, so its default is the enum's zero value and a change
		/// requests no measure, arrange or callback.
		/// </summary>
		private static DependencyProperty TicksPlacementProperty = 
			DependencyProperty.Register("TicksPlacement", 
			typeof(nqWPFTicksPlacement), typeof(nqWPFRollMapControl));

		
		/// <summary>
		/// Checker size in pixels for the default disabled and selected lane brushes built in
		/// OnInitialized.
		/// </summary>
		protected internal static double CheckerSize = 3.0;
		protected internal static double RadiusSize = 8.0;
        
        public TubeSystem.Objects.Orders.RollTicket ActiveRoll = null;
        /// <summary>
        /// Null until the first NotifyUpdate or the design-mode sample data. ArrangeStartStop and
        /// the HasSelected properties read it directly, so it must be set before they run.
        /// </summary>
        protected internal DefectsData defectsData = null;
		
		const int RollMapMaxActiveLanes = 20;
		// space not only between rollmap lanes, but above first and below last
		const double RollMapSpaceToLaneRatio = 0.5;
		/// <summary>
		/// Track height equals lane height, and DistributeRollMapLanesAndSpaces keeps each lane
		/// between 3 and 25 pixels high.
		/// </summary>
		const double RollMapTrackToLaneRatio = 1.0;
		const double RollMapMinLaneHeight = 3.0;
		const double RollMapMaxLaneHeight = 25.0;
		
        #region retrospective section
		double retrospectValue = 10;
		double retrospectReserve = 10;
		/// <summary>
		/// retrospectRatio is the share of the visible positions that ScrollToCurrent keeps ahead
		/// of Position, 0.05 by default.
		/// </summary>
		double retrospectRatio = 5.0 / 100.0; // %
		
		double RetrospectValue
		{
			get { return retrospectValue; }
			// Negative values are stored as zero, here and in RetrospectReserve.
			set { if (value < 0) retrospectValue = 0; else retrospectValue = value; }
		}
		
		double RetrospectReserve
		{
			get { return retrospectReserve; }
			set { if (value < 0) retrospectReserve = 0; else retrospectReserve = value; }		
		}
		
		public double RetrospectRatio
		{
			get { return retrospectRatio; }
			set 
			{ 
				// Values strictly between 0 and 1 are taken as a fraction and anything else as a
				// percentage, so 5 and 0.05 both store 0.05, and 1 stores 0.01.
				if ((value < 1) && (value > 0)) retrospectRatio = value; 
				else retrospectRatio = value / 100;
			}
		}
        #endregion
        #region function section
        #region axis

		// this function sets the tickBar scale parameters
		public void Retrospect(double _retrospectReserve, double _retrospectValue)
		{
		  // The old reserve is taken out of Maximum and the new one added. Then the defect size is
		  // set so that the span from Position minus RetrospectValue (never below Minimum) up to
		  // Maximum fills the drawing column. Example: Maximum 1000 with old reserve 10 and new
		  // reserve 20 becomes 1010. Position 900 and value 100 start the span at 800, giving a
		  // width of 210, and a 630-pixel column yields defect size 3.
		  Maximum -= RetrospectReserve;
		  RetrospectReserve = _retrospectReserve;
		  RetrospectValue = _retrospectValue;
		  Maximum += RetrospectReserve;
		  
		  double cPos = Position - RetrospectValue;
		  if (cPos < Minimum) cPos = Minimum;
		  double mWidth = Maximum - cPos;
		  
		  double retrospectFactor = gr1.ColumnDefinitions[1].ActualWidth / mWidth;	
		  SetDefectSize(retrospectFactor);
		}
		
		private void FullScale(int minimumVisible=0)
		{
		  // Fits the whole range into the drawing column, but never fewer than minimumVisible
		  // positions. With a 620-pixel column and a range of 50, FullScale(124) gives 620/124 = 5
		  // pixels per position instead of 12.4. The scroller is reset to Minimum before sizing;
		  // listeners and the selected visuals are refreshed afterwards.
		  double mWidth = Math.Max(minimumVisible, Maximum - Minimum);
		  double retrospectFactor = gr1.ColumnDefinitions[1].ActualWidth / mWidth;	
		  hScroller.Value = Minimum;
		  SetDefectSize(retrospectFactor);
		  if (_PropertyChanged!=null)_PropertyChanged(false);
		  tickBar.ReplaceSelectedDefectVisual(false);
		  tickBar.ReplaceSelectedEventVisual(false);
		}
		
        #endregion
        #region freeze
		
		private void FreezeCurrentParamaters()
		{
			// Taken right after tickBar is frozen, so the snapshot holds the window the user saw
			// at the moment of freezing.
			frozenDefectSize = tickBar.currentDefectSize;
			frozenVirtualWidth = tickBar.VirtualWidth;
			frozenVirtualX = tickBar.VirtualX;
		}
		
		private void RestoreFrozenValues(bool aScrollToMaximum)
		{
			// Writes the snapshot back and then re-raises the defect brush events, so listeners
			// redraw at the frozen magnification. After that it scrolls either to the newest data
			// or to Position, and reports the resulting window through ZoomChanged.
			tickBar.VirtualWidth = frozenVirtualWidth;
			tickBar.VirtualX = frozenVirtualX;
			tickBar.currentDefectSize = frozenDefectSize;
            if (_defectBrushChanged!=null) _defectBrushChanged();
            if (_acceptedDefectBrushChanged!=null) _acceptedDefectBrushChanged();
			// isFrozen is already false when this runs, so the Update...AndScroll calls, which do
			// nothing while frozen, take effect.
			if (aScrollToMaximum)
			    UpdateAndScrollToMaximum(true, true);
			else
				UpdateAndScrollToCurrent(true, true);
			RaiseZoomChangedEvent();
        }
		
		private void RaiseZoomChangedEvent()
		{
			if (ZoomChanged!=null)
				ZoomChanged(new ZoomChangedEventArgs((int)tickBar.VirtualX, (int)(tickBar.VirtualXMax), autoFullScaleEnabled));
		}
		
		// if freeze == true, view (hScroller and canvas) is freezed (non-updatable, non-scrollable)
		// if scrollToMaximum == true, after unfreeze, view touches current recording cursor and proceeds scrolling at the last frozen magnification
		// if scrollToMaximum == false, after unfreeze, view returns to the last state before freeze
		public void Freeze(bool freeze, bool scrollToMaximum = false)
		{
			// Acts only on a real state change, so repeating the current state does nothing.
			// isFrozen is updated before tickBar is switched, so the restore path below already
			// sees the view as running.
			if (!isFrozen & freeze)
            {
				isFrozen = freeze;
				tickBar.Freeze(freeze, false);
				FreezeCurrentParamaters();
			}
			else if (isFrozen & !freeze)
            {
				isFrozen = freeze;
				tickBar.Freeze(freeze, false);
				RestoreFrozenValues(scrollToMaximum);
			}					
		}
		
		/// <summary>
		/// IsRunning is the inverse of IsFrozen. Setting IsFrozen goes through SetFreeze with
		/// scrollToMaximum true, so unfreezing through the property jumps to the newest data and
		/// raises FreezeClicked.
		/// </summary>
		public bool IsRunning { get { return (!IsFrozen); } set { IsFrozen = !value; } }
		public bool IsFrozen 
		{  
			get 
			{
						return isFrozen;
			}
			set
			{
				SetFreeze(value, true);
			}
		}
		
		protected void SetFreeze(bool freeze, bool scrollToMaximum)
		{
        	if (!freeze)
 				Freeze(false, scrollToMaximum);		
			else
				Freeze(true, scrollToMaximum);		
			
			// Raised on every call, whether or not the state changed, with true when the view
			// runs afterwards, as the roll map window raises it.
			if (FreezeClicked!=null) FreezeClicked(!isFrozen);
		}
		
		public void FreezeToggle(bool scrollToMaximum)
		{
			// Flips the current state and raises FreezeClicked through SetFreeze.
			SetFreeze(!IsFrozen, scrollToMaximum);
		}
		
		public void UnFreeze(bool scrollToMaximumPosition)
		{
			// Unfreezes without raising FreezeClicked, unlike SetFreeze.
			if (IsFrozen)
				Freeze(false, scrollToMaximumPosition);
        }
		#endregion
        #region scroll
   		public void NavigateViewToMaximum()
		{
            // Uses the Immediate variants, which do not check isFrozen, so explicit navigation
            // also moves a frozen view.
            ImmediateUpdateAndScrollToMaximum(true, true);
		}
		
		public void NavigateViewToCurrent()
		{
            ImmediateUpdateAndScrollToCurrent(true, true);
		}


		private bool isFrozen = false;

        /// <summary>
        /// specification in actualScrollBarButtonsWidth is preferred by parameter settings
        /// </summary>
        private double actualScrollBarButtonsWidth;
        
        void ImmediateUpdateAndScrollToMaximum(bool invalidateVisual, bool emergencyInvalidate)
		{
			// On the UI thread with invalidateVisual set, it either refits the whole range
			// (automatic full scale, at least 124 positions) or recomputes the scroller maximum,
			// moves to the newest end and repaints; emergencyInvalidate picks tickBar's repaint
			// method. From another thread it re-enters itself through a blocking
			// Dispatcher.Invoke. When invalidateVisual is false nothing happens at all.
			if (Dispatcher.CheckAccess() & invalidateVisual)
			{
				if (autoFullScaleEnabled)
				{
			   		FullScale(124);
				}
				else
				{
					SetScrollerMaximum();
				    ScrollToMaximum();
					if (!emergencyInvalidate)
						tickBar.InvalidateVisual(); 
					else
						tickBar.InvalidateVisualEmergency();
				}
			}
			else if (invalidateVisual)
			{
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, 
				                    new Action(() => ImmediateUpdateAndScrollToMaximum(invalidateVisual, emergencyInvalidate)));
			}
		}		

		protected void UpdateAndScrollToMaximum(bool invalidateVisual, bool emergencyInvalidate)
        {
			// Skipped while frozen, so new data does not move a frozen view.
			if (!isFrozen)
				ImmediateUpdateAndScrollToMaximum(invalidateVisual, emergencyInvalidate);
		}
		
		private void ScrollToMaximum()
		{
			// For LeftRight the newest data sits at the scroller maximum, for RightLeft at the
			// minimum. _updateVirtualX mirrors the RightLeft case to VirtualX = hScroller.Maximum
			// - hScroller.Minimum, so with a scroller range of 0..600 both directions end at
			// VirtualX 600.
			double newScrollerValue = (RollDirection == RollDirection.LeftRight)
			    ? hScroller.Maximum : hScroller.Minimum;
			hScroller.Value = newScrollerValue;
            _updateVirtualX(newScrollerValue);
		}

		protected void UpdateAndScrollToCurrent(bool invalidateVisual, bool emergencyInvalidate)
        {
			if (!isFrozen)
				ImmediateUpdateAndScrollToCurrent(invalidateVisual, emergencyInvalidate);
		}
		
		void ImmediateUpdateAndScrollToCurrent(bool invalidateVisual, bool emergencyInvalidate)
        {
			// Same thread and flag handling as ImmediateUpdateAndScrollToMaximum, but with no
			// full-scale branch: it always recomputes the scroller range and scrolls so that
			// Position is in view.
			if (Dispatcher.CheckAccess() & invalidateVisual)
			{
				SetScrollerMaximum();
			  	ScrollToCurrent();
				if (!emergencyInvalidate)
					tickBar.InvalidateVisual(); 
				else
					tickBar.InvalidateVisualEmergency();
			}
			else if (invalidateVisual)
			{
				Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, 
				                    new Action(() => ImmediateUpdateAndScrollToCurrent(invalidateVisual, emergencyInvalidate)));
			}
			
		}
		
		private void ScrollToCurrent()
		{
			double currentPosition = Position;
            // Keeps a margin after Position equal to retrospectRatio of the visible positions,
            // capped at Maximum. Example: a width of 600 at defect size 1.5 shows 400 positions,
            // and 5% adds 20, so Position 1000 gives 1020. With Maximum 1010 the end becomes 1010
            // and the left edge 610, never below 0.
            double visiblePositions = VirtualWidth / CurrentDefectSize;
            double currentPositionPlusRetroRatio = Position + visiblePositions * retrospectRatio;
            if (currentPositionPlusRetroRatio > Maximum)
				currentPositionPlusRetroRatio = Maximum;
            double leftMostPosition = currentPositionPlusRetroRatio - visiblePositions;
            if (leftMostPosition < 0)
				leftMostPosition = 0;
			
            // The scroller receives Position itself, but VirtualX is set afterwards from
            // leftMostPosition, so this final _updateVirtualX call decides the drawn window.
            hScroller.Value = currentPosition;
            _updateVirtualX(leftMostPosition);
		}
		#endregion
		#endregion
		
		// zoom/scale consolidated values section
		// startup zoomLevel always refers to 100% scale visualization (tickBar.currentDefectSize == 1.5)
		int zoomLevel = 3;
		/// <summary>
		/// Starts true, so scrolling to the newest data refits the whole range through
		/// FullScale(124) until ToggleFullScale turns it off.
		/// </summary>
		bool autoFullScaleEnabled = true;
		
		public nqWPFRollMapControl()
		{
			InitializeComponent();

            if (Resources.Contains(SystemParameters.HorizontalScrollBarButtonWidthKey))
            {
                // The resource's string form is parsed as a double; a value that does not parse
                // throws here, inside the constructor.
                actualScrollBarButtonsWidth = Double.Parse(Resources[SystemParameters.HorizontalScrollBarButtonWidthKey].ToString());
            }
            else
            {
                // The Track is a template part and exists only once the control has loaded.
                Loaded += (s, e) => actualScrollBarButtonsWidth = hScroller.Track.Thumb.ActualWidth;
            }

            
			// Created before any handler can fire; its changes reach listeners through
			// mMarkers_PropertyChanged.
			mMarkers = new nqRollMapMarkerCollection();
			mMarkers.PropertyChanged += new Action<bool>(mMarkers_PropertyChanged);
			
			#region setup selection parameters
			// All three selection canvases are children of tickBar. The zoom and waste canvases
			// start hidden and span the full height; the ignore canvas is visible and bounded by
			// lanes. Only the waste canvas gets a change-confirmation handler, since adding a null
			// handler subscribes nothing.
			ZoomSelectionCanvas = new nqWPFSelectionCanvas(this.tickBar, this, SelectionSymbol.Zoom);
			SetupSelectionCanvas(ZoomSelectionCanvas, ZoomSelectionCanvas_RegionDefined, null, Visibility.Hidden, true, false);
			
			WasteSelectionCanvas = new nqWPFSelectionCanvas(this.tickBar, this, SelectionSymbol.Waste);
			SetupSelectionCanvas(WasteSelectionCanvas, WasteSelectionCanvas_RegionDefined, WasteSelectionCanvas_MaybeRegionChangeConfirmed, Visibility.Hidden, true, false);
			
			IgnoreSelectionCanvas = new nqWPFSelectionCanvas(this.tickBar, this, SelectionSymbol.Ignore);
			SetupSelectionCanvas(IgnoreSelectionCanvas, IgnoreSelectionCanvas_RegionDefined, null, Visibility.Visible, false, false);			
			#endregion

			// Repeated in _Loaded, so the link is also in place after a reload.
			hScroller.SetParentAsControlState(this);
			tickBar.SetParentAsControlState(this);
			
			Loaded += new RoutedEventHandler(_Loaded);
			Unloaded += new RoutedEventHandler(_Unloaded);
			// tickbar will route the ascending event flow
			tickBar.DefectFocused    += new DefectFocusEventHandler(tickBar_DefectFocused);
			tickBar.EventFocused     += new EventFocusEventHandler(tickBar_EventFocused);
			tickBar.DefectClicked    += new DefectSelectionEventHandler(tickBar_DefectClicked);
			tickBar.EventClicked     += new EventSelectionEventHandler(tickBar_EventClicked);
			tickBar.UserWasteZoneClicked += new UserWasteZoneSelectionEventHandler(tickBar_UserWasteZoneClicked);
			tickBar.UserIgnoreZoneClicked += new UserIgnoreZoneSelectionEventHandler(tickBar_UserIgnoreZoneClicked);
			tickBar.LaneClicked      += new LaneSelectionEventHandler(tickBar_LaneClicked);
			tickBar.FreezeChanged    += new FreezeEventHandler(TickBar_FreezeChanged);
			// Both lane number controls share one handler, which re-raises LaneClicked.
			laneNumbers.LaneClicked  += new LaneSelectionEventHandler(laneNumbers_LaneClicked);
			laneNumbers2.LaneClicked += new LaneSelectionEventHandler(laneNumbers_LaneClicked);
			
			Focusable = true;
		}

        #region canvas setup method and shortcuts to current state
		/// <summary>
		/// Created once in the constructor; the waste and ignore canvases are also read by the
		/// region handlers for their Top, Bottom and FillHeight.
		/// </summary>
		private nqWPFSelectionCanvas ZoomSelectionCanvas;
		internal nqWPFSelectionCanvas WasteSelectionCanvas;
		internal nqWPFSelectionCanvas IgnoreSelectionCanvas;

		/// <summary>
		/// Drag session state. The down point starts a session, each move compares the current
		/// point with the last applied one, and the last point advances after each applied move.
		/// </summary>
		private Point _mouseCurrentPoint;
		private Point _mouseDownPoint;
		private Point _mouseLastPoint;
		private Point _mouseUpPoint;

		private void SetupSelectionCanvas(nqWPFSelectionCanvas aSelectionCanvas, DefinitionEventHandler aEvtRegionDefined, DefinitionEventHandler aEvtMaybeRegionChangeConfirmed, Visibility aVisibility, bool aFillHeight, bool aFillWidth)
		{
			Canvas.SetLeft(aSelectionCanvas, 0);
			Canvas.SetTop(aSelectionCanvas, 0);
			aSelectionCanvas.Visibility = aVisibility;
			aSelectionCanvas.VerticalAlignment = VerticalAlignment.Stretch;
			aSelectionCanvas.HorizontalAlignment = HorizontalAlignment.Stretch;
			// Each setup call adds its own MouseMove, MouseUp and MouseDown lambdas to tickBar, so
			// with three canvases every mouse event runs the filters three times. MouseMoveFilter
			// applies the full delta on the first run and moves _mouseLastPoint to the current
			// point, so later runs for the same event see a zero delta. When the filter returns
			// true, that canvas does not receive the move.
			tickBar.MouseMove      += (t,e) => { if (!MouseMoveFilter(e))     aSelectionCanvas.MouseMove(e) ; };
			tickBar.MouseUp        += (t,e) => { MouseUpFilter(e);            aSelectionCanvas.MouseUp(e) ; } ;
			tickBar.MouseDown      += (t,e) => { MouseDownFilter(e);          aSelectionCanvas.MouseDown(e) ; } ;
			tickBar.Children.Add(aSelectionCanvas);
			aSelectionCanvas.FillHeight = aFillHeight;
			aSelectionCanvas.FillWidth = aFillWidth;
			aSelectionCanvas.RegionDefined += aEvtRegionDefined;
			aSelectionCanvas.MaybeRegionChangeConfirmed += aEvtMaybeRegionChangeConfirmed;
		}

		private bool MouseMoveFilter(MouseEventArgs e)
		{
			// drag events
			if (e.LeftButton == MouseButtonState.Pressed && defectsData != null)
			{
				// With the left button down and data present, a selected waste zone, or else a
				// selected ignore zone, is dragged. X is divided by tickBar's logical-to-physical
				// factor to turn pixels into positions, while Y is passed on in pixels. Returning
				// true keeps the selection canvases from drawing a new rectangle during that move.
				_mouseCurrentPoint = tickBar.GetSelectionPoint(e);;
				bool hasWasteZones = HasSelectedUserWasteZones;
				bool hasIgnoreZones = HasSelectedUserIgnoreZones;
				if (hasWasteZones || hasIgnoreZones)
				{
					double logicalToPhysicalFactor = tickBar.GetLogicalToPhysical();
                    if (hasWasteZones)
                        defectsData.Workflow.MoveSelectedWasteZone(CurrentMouseDeltaX / logicalToPhysicalFactor, CurrentMouseDeltaY);
					else
                        defectsData.Workflow.MoveSelectedIgnoreZone(CurrentMouseDeltaX / logicalToPhysicalFactor, CurrentMouseDeltaY);
                    _mouseLastPoint = _mouseCurrentPoint;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Deltas since the last applied move, in tickBar selection coordinates: moving from (100,
		/// 20) to (112, 20) gives 12 and 0.
		/// </summary>
		private double CurrentMouseDeltaX { get { return _mouseCurrentPoint.X - _mouseLastPoint.X; } }
		private double CurrentMouseDeltaY { get { return _mouseCurrentPoint.Y - _mouseLastPoint.Y; } }

		private bool MouseDownFilter(MouseEventArgs e)
		{
            // session start point
			_mouseLastPoint = _mouseDownPoint = e.GetPosition(tickBar);
			return false;
		}

		private bool MouseUpFilter(MouseEventArgs e)
		{
            // session stop point
			_mouseUpPoint = tickBar.GetSelectionPoint(e);
			return false;
		}
		#endregion
		
		#region RollMapControlBenutzeroberflaechenparameter

		public double lanesStart
        {
			// Center of the first lane. With InnerMargin 10, LaneSpace 10 and LaneHeight 10 it is
			// 10 + 10 + 5 = 25.
			get { return InnerMargin + mLaneSpace + mLaneHeight/2; }
		}
		
		public double lanesStop
        {
			// Center of the last lane, one lane pitch (height plus space) per further lane: 4
			// lanes with the figures above give 25 + 20 × 3 = 85. With no active lanes the result
			// drops one pitch below lanesStart, here to 5.
			get { return lanesStart + (mLaneHeight + mLaneSpace) * (mActiveLanes - 1); }
		}
	
		public double tracksStart
		{
			// Center of the first track, one lane space plus one track gap below the last lane.
			// Before TrackSpace is overridden the gap is 20, so 85 + 10 + 20 + 5 = 120.
			get { return lanesStop + mLaneSpace + TrackSpace + mTrackHeight/2; }
		}
		
		public double tracksStop
		{
			// Center of the last track: 3 tracks give 120 + (10 + 20) × 2 = 180.
			get { return tracksStart + (mTrackHeight + TrackSpace) * (mExtraTracks-1); }
		}
		
		public double topTextOffset
		{
			get { return InnerMargin; }
		}
		
		public double bottomTextOffset
		{
			// Bottom of the drawn rows plus one gap: with tracks, 180 + 5 + 20 = 205; without
			// tracks, 85 + 5 + 10 = 100.
			get { return (mExtraTracks > 0) ? tracksStop + TrackHeight/2 + TrackSpace : lanesStop + mLaneHeight/2 + mLaneSpace; }
		}
		
		public double rollMapHeight
		{
			// Full tickBar height, with an InnerMargin added below: 205 becomes 215.
			// MeasureOverride adds the scroll bar height on top of this.
			get { return bottomTextOffset + InnerMargin; }
		}
		
		#region notify update methods
		private void NotifyUpdate()
		{
			// Repaints this control and tickBar without scrolling. A call from another thread is
			// sent to the UI thread with Dispatcher.Invoke, which blocks the caller until it has
			// run.
			if (this.Dispatcher.CheckAccess())
			{
				this.InvalidateVisual();
				tickBar.InvalidateVisual();
			}
			else
				this.Dispatcher.Invoke(new Action(NotifyUpdate), System.Windows.Threading.DispatcherPriority.Normal);
		}
		
		private void NotifyUpdateAndNavigateToMaximum()
		{
			// Marshals to the UI thread first, then runs UpdateAndScrollToMaximum with a normal
			// repaint, which still honours the frozen state.
			if (Dispatcher.CheckAccess())
			{
				UpdateAndScrollToMaximum(true, false);
			}
			else
				Dispatcher.Invoke(new Action(NotifyUpdateAndNavigateToMaximum), 
				                    System.Windows.Threading.DispatcherPriority.Normal);
		}
		
		private void NotifyNavigateToCurrent()
		{
			// Same marshalling, then scrolls so Position is in view, again only while not frozen.
			if (Dispatcher.CheckAccess())
				UpdateAndScrollToCurrent(true, false);
			else
				Dispatcher.Invoke(new Action(NotifyNavigateToCurrent), 
				                    System.Windows.Threading.DispatcherPriority.Normal);
		}
		
		public void NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
		{
			// Position and defectsData are updated for every action, frozen or not. Minimum and
			// Maximum follow the data only while running, so a frozen view keeps its range while
			// the current position still advances.
			Position = aDefectsData.Position;
			defectsData = aDefectsData;
			switch (aNotifyAction)
			{
				case NotifyAction.Update :
					NotifyUpdate();
					break;
				
				case NotifyAction.AddDefect : 
					if (!isFrozen)
					{
						Minimum = aDefectsData.Minimum;
						Maximum = aDefectsData.Maximum;
					}
					// Scrolls to the newest end, or refits the range under automatic full scale;
					// both are skipped while frozen.
					NotifyUpdateAndNavigateToMaximum();
					break;
				case NotifyAction.AddEvent :
					if (!isFrozen)
					{
						Minimum = aDefectsData.Minimum;
						Maximum = aDefectsData.Maximum;
					}
					// Events only bring the current position into view, without full-scale
					// refitting.
					NotifyNavigateToCurrent();
					break;
				// inspection mode settings messages
				case NotifyAction.StopInspection :
					((IHasSyncBackgroundWorker)this).StopWorker();
					break;
				// The inspection-state actions, StopInspection above included, go straight to
				// tickBar's worker through the IHasSyncBackgroundWorker members.
				case NotifyAction.InspectionRunning :
					((IHasSyncBackgroundWorker)this).StartWorker();
					break;
				case NotifyAction.InspectionPause :
					((IHasSyncBackgroundWorker)this).PauseWorker();
					break;
				case NotifyAction.InspectionResume :
					((IHasSyncBackgroundWorker)this).ResumeWorker();
					break;
			};
		}
        #endregion		
		#endregion RollMapControlBenutzeroberflaechenparameter

		#region defect lane distribution algorithm
        private void mMarkers_PropertyChanged(bool changesSize)
        {
            // Forwards marker changes to PropertyChanged, through a blocking Dispatcher.Invoke
            // when raised off the UI thread. With no subscribers it does nothing and does not
            // switch threads.
            if (_PropertyChanged != null)
            {
                if (this.Dispatcher.CheckAccess())
                {
                    _PropertyChanged(changesSize);
                }
                else
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            _PropertyChanged(changesSize);
                        })
                    );
                }
            }
        }
        #endregion defect lane distribution algorithm

        #region brush creation methods

        protected internal static Brush CreateLaneDisabledBrush(Color aBacgroundColor, Color aForegroundColor, double aCheckerSize)
        {
            GeometryDrawing backgroundRectangle;
            GeometryGroup cbCheckers;
            GeometryDrawing checkerBoard;
            DrawingGroup transparentBackgroundCheckerBoard; 
            DrawingBrush hatchBrush;

            // Builds a tiled checkerboard: each tile is 2 × aCheckerSize square, with a background
            // fill and two diagonal squares shaded from aForegroundColor to gray. With CheckerSize
            // 3 the tile is 6 × 6 and the squares sit at (0,0) and (3,3). An absolute Viewport and
            // Viewbox keep the pattern at that pixel size however large the filled area is, and
            // the frozen brush can be shared.
            backgroundRectangle = new GeometryDrawing(new SolidColorBrush(aBacgroundColor), null, new RectangleGeometry(new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2)));            
            
            cbCheckers = new GeometryGroup();
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(0, 0, aCheckerSize, aCheckerSize)));
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(aCheckerSize, aCheckerSize, aCheckerSize, aCheckerSize)));

            checkerBoard = new GeometryDrawing(new LinearGradientBrush { GradientStops = { new GradientStop(aForegroundColor, 0.0), new GradientStop(Colors.Gray, 1.0) } }, null, cbCheckers);
            
            transparentBackgroundCheckerBoard = new DrawingGroup();
            transparentBackgroundCheckerBoard.Children.Add(backgroundRectangle);
            transparentBackgroundCheckerBoard.Children.Add(checkerBoard);

            hatchBrush = new DrawingBrush(transparentBackgroundCheckerBoard)
            {
                Viewport = new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2),
                ViewboxUnits = BrushMappingMode.Absolute,
                TileMode = TileMode.Tile
            };

            hatchBrush.Freeze();

            return hatchBrush;
        }

	    private static Pen CreateLaneDisabledPen(Color aBacgroundColor, Color aForegroundColor, double aCheckerSize, double aPenSize)
        {
            GeometryDrawing backgroundRectangle;
            GeometryGroup cbCheckers;
            GeometryDrawing checkerBoard;
            DrawingGroup transparentBackgroundCheckerBoard; 
            DrawingBrush hatchBrush;

            // Builds the same checkerboard tile as CreateLaneDisabledBrush, wrapped in a frozen
            // Pen of width aPenSize so outlines can be stroked with the pattern.
            backgroundRectangle = new GeometryDrawing(new SolidColorBrush(aBacgroundColor), null, new RectangleGeometry(new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2)));            
            
            cbCheckers = new GeometryGroup();
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(0, 0, aCheckerSize, aCheckerSize)));
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(aCheckerSize, aCheckerSize, aCheckerSize, aCheckerSize)));

            checkerBoard = new GeometryDrawing(new LinearGradientBrush { GradientStops = { new GradientStop(aForegroundColor, 0.0), new GradientStop(Colors.Gray, 1.0) } }, null, cbCheckers);
            
            transparentBackgroundCheckerBoard = new DrawingGroup();
            transparentBackgroundCheckerBoard.Children.Add(backgroundRectangle);
            transparentBackgroundCheckerBoard.Children.Add(checkerBoard);

            hatchBrush = new DrawingBrush(transparentBackgroundCheckerBoard)
            {
                Viewport = new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, aCheckerSize * 2, aCheckerSize * 2),
                ViewboxUnits = BrushMappingMode.Absolute,
                TileMode = TileMode.Tile
            };

            Pen hatchBrushPen = new Pen(hatchBrush, aPenSize);
            hatchBrushPen.Freeze();
            
            return hatchBrushPen;
        }
        
        protected internal static Brush CreateLaneSelectedBrushEllipse(Color aBacgroundColor, Color aForegroundColor, double aCheckerSize, double aHeight)
        {
            DrawingGroup brushDrawing;
            DrawingBrush hatchBrush;

            // The checker size is clamped to half the height, then shrunk by 2 for the 1-pixel
            // outline; if that goes negative the 2 is restored. Example: size 8 and height 10
            // become 5 and then 3, giving ellipses of radius 1.5 centred at (1.5, 1.5) and (6.5,
            // 4.5) over a 10 × 6 background.
            if (aCheckerSize * 2 > aHeight)
                aCheckerSize = aHeight / 2;

            aCheckerSize -= 2;
            if (aCheckerSize < 0) aCheckerSize += 2;                

            GeometryDrawing backgroundPixel = new GeometryDrawing(new SolidColorBrush(aBacgroundColor), null, new RectangleGeometry(new Rect(0, 0, aCheckerSize * 2 + 4, aCheckerSize * 2  + 0)));
            backgroundPixel.Freeze();

            GeometryDrawing drawnPixel = new GeometryDrawing();
            drawnPixel.Brush = new SolidColorBrush(aBacgroundColor);
            drawnPixel.Pen = new Pen(new SolidColorBrush(aForegroundColor), 1);

            GeometryGroup gg = new GeometryGroup();
            gg.Children.Add(new EllipseGeometry(new Point(aCheckerSize / 2, aCheckerSize / 2), aCheckerSize / 2, aCheckerSize / 2));
            gg.Children.Add(new EllipseGeometry(new Point(aCheckerSize / 2 * 3 + 2, aCheckerSize / 2 * 3), aCheckerSize / 2, aCheckerSize / 2));
            gg.Freeze();
    
            // The 2 is added back before the viewport is built, so the size-5 example tiles in 10
            // × 10 cells, scaled uniformly from the top left.
            aCheckerSize += 2;
            drawnPixel.Geometry = gg;
            drawnPixel.Freeze();

            brushDrawing = new DrawingGroup();
            brushDrawing.Children.Add(backgroundPixel);
            brushDrawing.Children.Add(drawnPixel);
            

            hatchBrush = new DrawingBrush(brushDrawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, aCheckerSize * 2, aHeight),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Uniform,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
            
            hatchBrush.Freeze();
            return hatchBrush;
        }

		protected internal static Brush CreateLaneSelectedBrush(Color aBacgroundColor, Color aForegroundColor, double aCheckerSize)
        {
            DrawingGroup brushDrawing;
            DrawingBrush hatchBrush;

            // Each tile is an absolute 2 × 3 cell holding a background rectangle and a one-unit
            // horizontal line at y 0.5 in aForegroundColor, with Stretch None and top-left
            // alignment.
            GeometryDrawing backgroundPixel = new GeometryDrawing(new SolidColorBrush(aBacgroundColor), null, new RectangleGeometry(new Rect(0, 0, 2, 3)));
            backgroundPixel.Freeze();

            GeometryDrawing drawnPixel = new GeometryDrawing();
            drawnPixel.Brush = new SolidColorBrush(aBacgroundColor);
            drawnPixel.Pen = new Pen(new SolidColorBrush(aForegroundColor), 1);

            GeometryGroup gg = new GeometryGroup();
            gg.Children.Add(new LineGeometry(new Point(0,0.5), new Point(1, 0.5)));
            gg.Freeze();
            
            drawnPixel.Geometry = gg;
            drawnPixel.Freeze();
            
            brushDrawing = new DrawingGroup();
            brushDrawing.Children.Add(backgroundPixel);
            brushDrawing.Children.Add(drawnPixel);
			
            hatchBrush = new DrawingBrush(brushDrawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 2, 3),
				ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 1, 1),
				ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
				AlignmentX = AlignmentX.Left,
				AlignmentY = AlignmentY.Top
            };

			hatchBrush.Freeze();
			return hatchBrush;
		}
		
        protected internal static Brush CreateLaneDisabledSelectedBrush(Color aBacgroundColor, Color aForegroundColor, double aCheckerSize)
        {
            DrawingGroup brushDrawing;
            DrawingBrush hatchBrush;

            // Uses the same 2 × 3 tiling as CreateLaneSelectedBrush, but the drawn mark is a small
            // X made of two diagonal lines. On top sits a checker overlay whose gradient runs from
            // the foreground color at alpha 128 to transparent.
            GeometryDrawing backgroundPixel = new GeometryDrawing(new SolidColorBrush(aBacgroundColor), null, new RectangleGeometry(new Rect(0, 0, 2, 3)));
            backgroundPixel.Freeze();
            
			GeometryGroup cbCheckers = new GeometryGroup();
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(0, 0, aCheckerSize, aCheckerSize)));
            cbCheckers.Children.Add(new RectangleGeometry(new Rect(aCheckerSize, aCheckerSize, aCheckerSize, aCheckerSize)));

			GeometryDrawing checkerBoard = new GeometryDrawing(new LinearGradientBrush { GradientStops = { new GradientStop(Color.FromArgb(128, aForegroundColor.R, aForegroundColor.G, aForegroundColor.B), 0.0), new GradientStop(Colors.Transparent, 1.0) } }, null, cbCheckers);
            
			GeometryDrawing drawnPixel = new GeometryDrawing();
            drawnPixel.Brush = new SolidColorBrush(aBacgroundColor);
            drawnPixel.Pen = new Pen(new SolidColorBrush(aForegroundColor), 1);

            GeometryGroup gg = new GeometryGroup();
            gg.Children.Add(new LineGeometry(new Point(0,0), new Point(1, 1)));
            gg.Children.Add(new LineGeometry(new Point(0,1), new Point(1, 0)));
            gg.Freeze();
            
            drawnPixel.Geometry = gg;
            drawnPixel.Freeze();
            
            brushDrawing = new DrawingGroup();
            brushDrawing.Children.Add(backgroundPixel);
            brushDrawing.Children.Add(drawnPixel);
			brushDrawing.Children.Add(checkerBoard);
			
            hatchBrush = new DrawingBrush(brushDrawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 2, 3),
				ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 1, 1),
				ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None,
				AlignmentX = AlignmentX.Left,
				AlignmentY = AlignmentY.Top
            };

			hatchBrush.Freeze();
			return hatchBrush;
		}
		#endregion
		
		#region global control methods
		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			// Runs once when initialisation ends and assigns the default margin, brushes and
			// colors through their setters, so each raises its change event and the margin
			// assignment re-measures.
			InnerMargin = 10.0;

			// mFill first takes the Background brush and freezes it; the explicit Fill assignment
			// below then replaces it with the system window brush.
			mFill = this.Background;
			if (mFill != null) mFill.Freeze();
			DefectBrush = Brushes.Red;
			AcceptedDefectBrush = Brushes.Red;
			AcceptedDefectHeight = 4.0;
			LaneWasteBrush = Brushes.Coral;
			LaneOffBrush = new SolidColorBrush(Color.FromArgb(68, 42, 165, 42));
			LaneBrush = Brushes.LightBlue;
			LaneDisabledBrush = CreateLaneDisabledBrush(Colors.LightBlue, Colors.Red, CheckerSize);
			LaneSelectedBrush = CreateLaneSelectedBrush(Colors.LightBlue, Colors.Red, CheckerSize);
			LaneDisabledSelectedBrush = CreateLaneDisabledSelectedBrush(Colors.LightBlue, Colors.Red, CheckerSize);
			TrackBrush = Brushes.LightGreen;
			InspectionOffColor = Color.FromArgb(68, 165, 42, 42);
			UserWasteColor = Color.FromArgb(68, 42, 165, 42);
			UserWasteSelectedColor = Color.FromArgb(119, 238, 42, 42);
			((IWpfRollMapControlConfiguraion)this).Fill = SystemColors.WindowBrush;

			
			// Only in the designer: creates sample data if none exists, then calls AddLaneDefect
			// with first argument 0 at 0, 7, 14, 21, 28 and with first argument 1 at 0, 11, 22,
			// 33, 44.
			if (DesignerProperties.GetIsInDesignMode(this))
			{
              if(defectsData == null)
                  defectsData = new DefectsData(null, null);
              int lIndex;
              for (lIndex=0; lIndex<5; lIndex++)
              {
                  defectsData.AddLaneDefect(0, lIndex*7, 0, 0);
              }
              for (lIndex = 0; lIndex < 5; lIndex++)
              {
                  defectsData.AddLaneDefect(1, lIndex * 11, 0, 0);
              }
			  // lIndex is 5 after the loop, so Maximum becomes 56, just past the last sample at
			  // 44.
			  Maximum = lIndex * 11 + 1;
			}
		}
		
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Background changes keep Fill in step, and FontFamily or FontSize changes raise
			// FontChanged, as the scale font setters do.
			if (e.Property.Name == "Background")
				((IWpfRollMapControlConfiguraion)this).Fill = this.Background;
            if (e.Property.Name == "FontFamily" || e.Property.Name == "FontSize")
                if (_fontChanged != null) _fontChanged();
		}
		
		protected override Size MeasureOverride(Size constraint)
		{
			// The offered height is ignored: the control sets its own Height to rollMapHeight plus
			// the scroll bar's Height and pins tickBar, both rows and gr1 to exactly those values.
			// With rollMapHeight 110 and a scroll bar Height of 17, everything is fixed at 127.
			// tickBar is measured with infinite space because its Height, MinHeight and MaxHeight
			// already fix its height.
			Size retVal = base.MeasureOverride(constraint);
			
			double h = rollMapHeight;
			double hsh = hScroller.Height;
			
			double totalHeight = h + hsh;
			
			retVal.Height = totalHeight;
			this.Height = retVal.Height;
			
			tickBar.Height = h;
			tickBar.MaxHeight = h;
			tickBar.MinHeight = h;
			Size size = new Size (double.PositiveInfinity, double.PositiveInfinity);
			tickBar.Measure (size);
			hScroller.Measure (new Size(double.PositiveInfinity, hsh));
			 
			gr1.MaxHeight = totalHeight;
			gr1.MinHeight = totalHeight;
			gr1.Height = totalHeight;
			rw0.MaxHeight = h;
			rw0.MinHeight = h;
			rw0.Height    = new GridLength(h);
			rw1.MaxHeight = hsh;
			rw1.MinHeight = hsh;
			rw1.Height    = new GridLength(hScroller.Height);
			
			// Both side columns get twice the formatted width of the digit "8" plus 10 pixels; an
			// 8-pixel digit gives 26.
			FormattedText ft = tickBar.GetFormattedText("8");
			cl_l.Width = new GridLength(ft.Width *2 + 10);
			cl_r.Width = new GridLength(ft.Width *2 + 10);
        	
			return retVal;
		}
		
		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			// After gr1 and the scroll bar are placed, VirtualWidth takes the drawing column's new
			// width and tickBar repaints at once, so the number of visible positions follows the
			// column.
			Size retVal = base.ArrangeOverride(arrangeBounds);

			double h = rollMapHeight;
			
			gr1.Arrange(new Rect(0, 0, retVal.Width, h + hScroller.Height));
			hScroller.Arrange(new Rect(0, h, retVal.Width, hScroller.Height));
			
			double newWidth  = gr1.ColumnDefinitions[1].ActualWidth;
			
			tickBar.VirtualWidth = newWidth;
			
			tickBar.InvalidateVisualEmergency();
			return retVal;
		}

		#region ModifiedRollMapControl
		public void DistributeRollMapLanesAndSpaces(double availableSize)
		{
            // The scroll bar's rendered height is subtracted first and both inner margins next;
            // with less than 25 pixels of work space nothing is changed.
            availableSize -= hScroller.ActualHeight;
			double workSpace = availableSize - 2 * InnerMargin;
			
			if (workSpace < RollMapMaxLaneHeight) 
				return; // Abort

			// distribute lanes within their default bounds
			int    lanes = ActiveLanes + ExtraTracks;
			int    spaces = lanes + 1;
			// Spaces are counted once per gap including above and below, and each weighs half a
			// lane. Example: available 300, scroll bar 20 and InnerMargin 10 give a work space of
			// 260. With 4 lanes and 3 tracks (7 rows, 8 spaces) the height is 260 / 11 ≈ 23.64 and
			// the space ≈ 11.82, which sum back to 280.
			double laneHeight = workSpace / (lanes + spaces * RollMapSpaceToLaneRatio);
			double laneSpace;
			
			if ((RollMapMinLaneHeight <= laneHeight && laneHeight <= RollMapMaxLaneHeight))
			{
				laneSpace = laneHeight * RollMapSpaceToLaneRatio;
				// This branch applies only when the rows and spaces overshoot the available height
				// by more than 0.1 pixel.
				if (2*InnerMargin + spaces * laneSpace + lanes * laneHeight > availableSize + 0.1)
				{	// if computer inaccuracies cause floating point overflow
					laneHeight = workSpace / (lanes + spaces/RollMapSpaceToLaneRatio);
					laneSpace = (workSpace - laneHeight*lanes) / spaces;
					laneSpace = laneHeight * RollMapSpaceToLaneRatio;
				}
			}
			// distribute lanes outside of their default bounds
			else 
			{
				// Outside 3..25 the height is clamped and the space takes what remains, but no
				// more than half the height. Example: 1 row, 2 spaces and 260 of work space give
				// 130, clamped to 25. The space would be 117.5, so it is cut to 12.5. With 10 rows
				// in 30 pixels the height becomes 3 and the space 0.
				laneHeight = (RollMapMinLaneHeight > laneHeight) 
					? RollMapMinLaneHeight 
					: (laneHeight > RollMapMaxLaneHeight) 
						? RollMapMaxLaneHeight 
						: laneHeight;
				laneSpace  = (workSpace - laneHeight*lanes) / spaces;
				if (laneSpace/RollMapSpaceToLaneRatio > laneHeight) laneSpace = RollMapSpaceToLaneRatio * laneHeight;
			}
			
			// finaly apply new lane height and space to rollmapcontrol
			LaneHeight = laneHeight;
			LaneSpace  = laneSpace;
			TrackSpace = laneSpace;
		}
		#endregion
		#endregion

		#region user interface methods
        #region _loaded, _unloaded
		private void _Loaded(object sender, RoutedEventArgs e)
		{
			// Keyboard and click handlers are attached on each load and removed on unload. Loaded
			// can fire again after an unload, and the pairing keeps handlers from stacking.
			PreviewKeyDown += new KeyEventHandler(_PreviewKeyDown);
			PreviewKeyUp   += new KeyEventHandler(_PreviewKeyUp);
			tickBar.MouseLeftButtonDown += new MouseButtonEventHandler(tickBar_MouseLeftButtonDown);
			
			// Repeats the parent registration from the constructor on every load.
			hScroller.SetParentAsControlState(this);
			tickBar.SetParentAsControlState(this);
		}
		
		private void _Unloaded(object sender, RoutedEventArgs e)
		{
			// Removing a newly created delegate works because delegates compare equal when their
			// target and method match.
			PreviewKeyDown -= new KeyEventHandler(_PreviewKeyDown);
			PreviewKeyUp   -= new KeyEventHandler(_PreviewKeyUp);
			tickBar.MouseLeftButtonDown -= new MouseButtonEventHandler(tickBar_MouseLeftButtonDown);
		}
		#endregion

		private void tickBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			((UIElement)sender).Focusable = true;
			// Gives tickBar keyboard focus on a left click. Preview key events then tunnel through
			// this control on their way to tickBar and reach _PreviewKeyDown.
			Keyboard.Focus((UIElement)sender);
		}

		// shift + mouse drag is an alternative way to get mini mode instead of minus lettering
		private void _PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only the first press of Left Shift counts, because IsRepeat filters out key repeat.
			// The zoom rectangle's symbol switches to Minus and repaints, and the key-up handler
			// restores Plus.
			if (e.IsDown && e.Key == Key.LeftShift && !e.IsRepeat)
			{
				ZoomSelectionCanvas.dragSelectionBorder.SymbolMode = SelectionSymbolMode.Minus;
				ZoomSelectionCanvas.dragSelectionBorder.InvalidateVisual();
			}
		}
		
		private void _PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.IsUp && e.Key == Key.LeftShift && !e.IsRepeat)
			{
				ZoomSelectionCanvas.dragSelectionBorder.SymbolMode = SelectionSymbolMode.Plus;
				ZoomSelectionCanvas.dragSelectionBorder.InvalidateVisual();
			}
		}
		#region zoom section
		public double CurrentZoom						{ get { return _getZoomValue(); } }
		
		private double _getZoomValue()
		{
			// Returns the constant 1.5, so CurrentZoom always reads 1.5 and the zoom steps below
			// are fixed factors.
			return 3.0/2;
		}
		
		private void _setZoomValue(double zoom)
		{
			SetZoom(zoom);
		}
		
		public void ZoomIn()
		{
			// Passes 1 + 1.5 = 2.5 to SetZoom, the same kind of ratio the size-change handlers
			// pass to tickBar.SetZoom. zoomLevel counts the step only while running, so from its
			// start value 3 it becomes 4; frozen zooming is not counted.
			double zoomValue = 1 + _getZoomValue();
			_setZoomValue(zoomValue);
			if (!IsFrozen)
				zoomLevel++;
		}
		public void Zoom100()
		{
			FullScale();
		}
		public void ZoomOut()
		{
			// The factor is 1 / 2.5 = 0.4, the inverse of a ZoomIn step. While running it acts
			// only while zoomLevel is above 0, so from 3 it allows three more zoom-outs than
			// zoom-ins. While frozen it always zooms and leaves the level unchanged.
			if (IsFrozen || (zoomLevel > 0))
			{
    			double zoomValue = 1.0 / (1 + _getZoomValue());
	    		_setZoomValue(zoomValue);
			}
			if (!IsFrozen && zoomLevel > 0)
				zoomLevel--;
		}
		
		public void ToggleFullScale(Button button=null)
		{
			// Flips automatic full scale. Only when a button is passed does its caption change and
			// ZoomChanged report the new flag; a call without a button notifies nobody.
			autoFullScaleEnabled = !autoFullScaleEnabled;
			if (button != null)
			{
				button.Content = autoFullScaleEnabled ? "[--]" : " -- ";
				RaiseZoomChangedEvent();
			}
		}

		// zooming without event notification
		protected void _internalSetZoom(double zoomFaktor)
		{
			tickBar.SetZoom(zoomFaktor);		
		}
		
			#region zoom methods
			
			private void SetZoom(double zoomFaktor)
			{
				// Besides zooming, it recomputes the scroller range and, when a defect is
				// selected, moves the scroller to tickBar's offset for it before an immediate
				// repaint.
				tickBar.SetZoom(zoomFaktor);
				SetScrollerMaximum();
				if (tickBar.IsDefectSelected)
					hScroller.Value = tickBar.GetSelectedScaleOffset();
				tickBar.InvalidateVisualEmergency();
			}
			
			public void SetDefectSize(double defectSize)
			{
				tickBar.SetDefectSize(defectSize);
			}
			#endregion
			#region mouse interaction zoom methods

			// this function depends significantly on the orientation of the viewed area => whether or not it is inverted
			private void ZoomSelectionCanvas_RegionDefined(DefinitionEventArgs e)
			{
				double offsetPosition = Minimum;
				double maxLogicalWidth = Maximum - offsetPosition;
				double defectSize   = tickBar.currentDefectSize;
				double vX           = tickBar.VirtualX;
				double vMax         = tickBar.VirtualXMax;
				// The factor is AreaWidth/Width, which enlarges when the dragged rectangle is
				// narrower than the area; InverseZoom flips it to shrink. A 150-pixel selection in
				// a 600-pixel area gives 4, or 0.25 when inverted.
				double zoomFactor   = (!e.InverseZoom) ? e.AreaWidth/e.Width : e.Width/e.AreaWidth;

				// If the new scale would leave the whole range narrower than the column, the range
				// is fitted exactly instead. Example: a range of 100 at defect size 1.5 with
				// factor 2 draws 300 pixels in a 600-pixel column, so the factor becomes 600 / 150
				// = 4 and the scroller is pinned to 0 with a maximum of 0.
				if (maxLogicalWidth*defectSize*zoomFactor < gr1.ColumnDefinitions[1].ActualWidth)
				{
					zoomFactor = gr1.ColumnDefinitions[1].ActualWidth / (maxLogicalWidth*defectSize);
					_internalSetZoom(zoomFactor);
					hScroller.Value = 0;
					hScroller.Maximum = 0;
					tickBar.InvalidateVisual();
					return;
				}
				
				if (defectSize*zoomFactor > mMaxDefectVisualWidth)
					zoomFactor = MaxDefectVisualWidth / defectSize;
				
				// Position under the selection's left edge for LeftRight: VirtualX 200, X 90 and
				// defect size 1.5 give 260. For RightLeft it is measured back from VirtualXMax
				// using the selection's right edge.
				double newScrollerOffset = (RollDirection == RollDirection.LeftRight)
					? vX + e.X/defectSize
					: vMax - (e.X + e.Width)/defectSize;
				double newVirtualX;
				
                // When enlarging, LeftRight makes that position the new left edge. RightLeft
                // mirrors it against Maximum minus the positions visible at the new scale. When
                // shrinking, the start moves left by the selection offset counted in new-scale
                // positions, and is never set below 0.
                if (zoomFactor >= 1.0)
                {
                    double vXMax = Maximum - tickBar.VirtualWidth / (defectSize * zoomFactor);
					newVirtualX = (RollDirection == RollDirection.LeftRight) 
						? newScrollerOffset : vXMax - newScrollerOffset;
                }
                else
                {
                    newVirtualX = vX - e.X / defectSize / zoomFactor;
                    if (newVirtualX < 0)
                        newVirtualX = 0;
				}
				// The zoom is applied before SetScrollerMaximum, which reads
				// tickBar.currentDefectSize, and the scroller value is set last so that it is
				// measured against the new maximum.
				_internalSetZoom(zoomFactor);
                SetScrollerMaximum();
				hScroller.Value = newVirtualX;
				tickBar.InvalidateVisual();
			}
			#endregion
		#endregion
		
		#region settings and selection sections
		
        /// <summary>
        /// Fires the UserWasteZoneDefined event
        /// Can be used to trigger a dialogue to input a custom value for a new usewaste zone when the drag enclosing ends
        /// </summary>
        private void WasteSelectionCanvas_RegionDefined(DefinitionEventArgs e)
        {
            // Does its work only when someone subscribes to UserWasteZoneDefined. Full-height mode
            // reports just the position range. Otherwise the rectangle's Top and Bottom are turned
            // into a lane index range, and an empty range (last below first) raises nothing.
            UserWasteZoneDefinitionEventHandler handler = UserWasteZoneDefined;
            if (handler != null)
            {
                double leftSelectedValue;
                double rightSelectedValue;
                ArrangeStartStop(e, out leftSelectedValue, out rightSelectedValue);
                if(WasteSelectionCanvas.FillHeight)
                {
                    handler(new UserWasteZoneDefinitionEventArgs(leftSelectedValue, rightSelectedValue, e));
                }
                else
                {
                    int firstIndex, lastIndex;
                    tickBar.SelectLaneRange(WasteSelectionCanvas.Top, WasteSelectionCanvas.Bottom, out firstIndex, out lastIndex);
                    if( lastIndex >= firstIndex)
				    	handler(new UserWasteZoneDefinitionEventArgs(leftSelectedValue, rightSelectedValue, e, firstIndex, lastIndex));
                }
            }
        }
        
		private void WasteSelectionCanvas_MaybeRegionChangeConfirmed(DefinitionEventArgs e)
		{
			// Runs only when a waste zone is selected, and raises UserWasteZoneChanged using the
			// same position and lane conversion as a new definition.
			if (!HasSelectedUserWasteZones) return;
			UserWasteZoneDefinitionEventHandler handler = UserWasteZoneChanged;
			if (handler != null)
			{
				double leftSelectedValue;
                double rightSelectedValue;
                ArrangeStartStop(e, out leftSelectedValue, out rightSelectedValue);
                if (WasteSelectionCanvas.FillHeight)
                {
                    handler(new UserWasteZoneDefinitionEventArgs(leftSelectedValue, rightSelectedValue, e));
                }
				else
                {
                	int firstIndex, lastIndex;
                    tickBar.SelectLaneRange(WasteSelectionCanvas.Top, WasteSelectionCanvas.Bottom, out firstIndex, out lastIndex);
					handler(new UserWasteZoneDefinitionEventArgs(leftSelectedValue, rightSelectedValue, e, firstIndex, lastIndex));
                }
			}
		}
		
		private void IgnoreSelectionCanvas_RegionDefined(DefinitionEventArgs e)
		{
            // Ignore zones are always bounded by lanes: the rectangle's Top and Bottom give the
            // lane range, and the event is raised only for a non-empty range.
            UserIgnoreZoneDefinitionEventHandler handler = UserIgnoreZoneDefined;
            if (handler != null)
            {
                double leftSelectedValue;
                double rightSelectedValue;
                ArrangeStartStop(e, out leftSelectedValue, out rightSelectedValue);
				int firstIndex, lastIndex;
				tickBar.SelectLaneRange(IgnoreSelectionCanvas.Top, IgnoreSelectionCanvas.Bottom, out firstIndex, out lastIndex);
                if(lastIndex >= firstIndex)
                	handler(new UserIgnoreZoneDefinitionEventArgs(leftSelectedValue, rightSelectedValue, e, firstIndex, lastIndex));
            }
		}
		
		private void ArrangeStartStop(DefinitionEventArgs e, out double leftSelectedValue, out double rightSelectedValue)
		{
			double defectSize = tickBar.currentDefectSize;
            // Turns the selection's pixel edges into positions, each moved half a position inward:
            // VirtualX 100, defect size 2, X 40 and Width 60 give 120.5 and 149.5. Both are
            // clamped into defectsData's Minimum..Maximum before nqUserZone.ArrangeStartStop
            // adjusts them by reference.
            leftSelectedValue = tickBar.VirtualX + e.X / defectSize + 0.5;
            rightSelectedValue = tickBar.VirtualX + (e.X + e.Width) / defectSize - 0.5;
            if (leftSelectedValue < defectsData.Minimum)
                leftSelectedValue = defectsData.Minimum;
            if (leftSelectedValue > defectsData.Maximum)
                leftSelectedValue = defectsData.Maximum;
            
            if (rightSelectedValue < defectsData.Minimum)
                rightSelectedValue = defectsData.Minimum;
            if (rightSelectedValue > defectsData.Maximum)
                rightSelectedValue = defectsData.Maximum;
			nqUserZone.ArrangeStartStop(ref leftSelectedValue, ref rightSelectedValue);
		}

		// get scroller maximum, containing some mathematical hack for zoom scale values greater or equal 1.0x
		private void SetScrollerMaximum()
		{
			// A zero defect size returns early, since the division below would otherwise give an
			// infinite count. Example: a 600-pixel column at defect size 1.5 shows 400 positions,
			// so Maximum 1000 gives a scroller maximum of 600, the last start that still fills the
			// column.
			if (tickBar.currentDefectSize == 0)
				return;
			double actualWidth = gr1.ColumnDefinitions[1].ActualWidth;
            double visiblePositions = actualWidth / tickBar.currentDefectSize;
            hScroller.Maximum = Maximum - visiblePositions;
			tickBar.VirtualWidth = actualWidth;
		}

		private void SetScrollerWidth()
		{
			// Updates only VirtualWidth, leaving the scroller range untouched.
			double actualWidth = gr1.ColumnDefinitions[1].ActualWidth;
			tickBar.VirtualWidth = actualWidth;
		}

        #region value adjustments
		public static void SetThumbLength(ScrollBar s, double thumbLength)
		{
		}
        #endregion
		#endregion
		#endregion
		#region RollMapControl internals and events
		private void gr1_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Keeps the same positions visible when the column is resized, using the width ratio
			// as the zoom factor: 600 to 900 pixels gives 1.5. The first sizing from zero width
			// skips the zoom, and a zero new width is ignored entirely.
			if (e.NewSize.Width > 0)
			{
                if (e.PreviousSize.Width>0)
                {
                	double scaleFactor = e.NewSize.Width / e.PreviousSize.Width;
                	_internalSetZoom(scaleFactor);
				}                    
                SetScrollerMaximum();		        
                tickBar.InvalidateVisual();
			}
		}
		
		private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}
		
		private void hScroller_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
		    _updateVirtualX(e.NewValue);
		}
		
		private void _updateVirtualX(double newValue)
		{
		    // LeftRight uses the scroller value as the left edge directly. RightLeft mirrors it,
		    // so with a scroller maximum of 600 a value of 100 gives VirtualX 500. The selected
		    // visuals and ZoomChanged then follow the new window.
		    tickBar.VirtualX = (RollDirection == RollDirection.LeftRight)
		        ? newValue : hScroller.Maximum - newValue;
		    tickBar.ReplaceSelectedDefectVisual(false);
		    tickBar.ReplaceSelectedEventVisual(false);
			RaiseZoomChangedEvent();
		}
		
		public void ShowAndReplaceSelectedDefectAndEventVisuals(int laneNumber, double defectPosition)
		{
			// The position and lane are stored on tickBar before both selection visuals are
			// redrawn.
			tickBar.SelectedDefectPosition = defectPosition;
			tickBar.SelectedLaneNumber = laneNumber;
			tickBar.ReplaceSelectedDefectVisual(true);
			tickBar.ReplaceSelectedEventVisual(true);
		}
		
		public void ResizeDefectSelectionVisual(SelectedDefectEntry selectedEntry)
		{
			tickBar.ResizeDefectSelectionVisual(selectedEntry);
		}
		
		public void HideSelectedDefectAndEventVisuals()
		{
			tickBar.HideSelectedDefectVisual();
			tickBar.HideSelectedEventVisual();
		}
		
		private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Applies the same width-ratio rescaling as gr1_SizeChanged when the canvas is
			// resized.
			if (e.NewSize.Width > 0)
			{
                if (e.PreviousSize.Width>0)
                {
					double scaleFactor = e.NewSize.Width / e.PreviousSize.Width;
					_internalSetZoom(scaleFactor);
				}
                SetScrollerMaximum();
                tickBar.InvalidateVisual();
			}
		}

		private void tickBar_DefectFocused(int lane, double defectPosition)
		{
			// Focus, click and event notifications from tickBar are passed on only while neither
			// the zoom nor the waste rectangle is being dragged; zone and lane clicks below pass
			// on without that check.
			if (!ZoomSelectionCanvas.IsDraggingSelectionRect && !WasteSelectionCanvas.IsDraggingSelectionRect)
				if (_defectFocused != null) _defectFocused(lane, defectPosition);
		}
		
		private void tickBar_EventFocused(int track, double eventPosition)
		{
			if (!ZoomSelectionCanvas.IsDraggingSelectionRect && !WasteSelectionCanvas.IsDraggingSelectionRect)
				if (_eventFocused != null) _eventFocused(track, eventPosition);
		}
		
		private void tickBar_DefectClicked(SelectedDefectEntry selectedEntry)
		{
			if (!ZoomSelectionCanvas.IsDraggingSelectionRect && !WasteSelectionCanvas.IsDraggingSelectionRect)
				if (_defectClicked != null) _defectClicked(selectedEntry);
		}
		
		public SelectedDefectEntry FindAndSelectDefect(double defectPosition)
		{
			return tickBar.FindAndSelectDefect(defectPosition);
		}

        public void SelectDefect(SelectedDefectEntry selectedEntry)
        {
            tickBar.SelectDefect(selectedEntry);
        }
		
		public SelectedDefectEntry FindAndSelectNextDefect(bool findAccepted=true)
		{
			// Searches onward from the current Position, passing ActiveLanes as the lane argument,
			// and scrolls a found defect into view.
			SelectedDefectEntry selectedEntry = tickBar.FindAndSelectNextDefect(Position, this.ActiveLanes, findAccepted);
			SetScrollerIfOutOfBounds(selectedEntry);
			return selectedEntry;
		}

		public void FindAndSelectNextDefect(SelectedDefectEntry currentEntry, bool findAccepted=true)
		{
			SelectedDefectEntry selectedEntry = null;
            // Without a current entry the search starts at -1 and lane 0, before any non-negative
            // position.
            if(currentEntry != null)
                selectedEntry = tickBar.FindAndSelectNextDefect(currentEntry.DefectPosition, currentEntry.Lane, findAccepted);
			else
                selectedEntry = tickBar.FindAndSelectNextDefect(-1, 0, findAccepted);
			SetScrollerIfOutOfBounds(selectedEntry);
		}

		public void FindAndSelectPreviousDefect(SelectedDefectEntry currentEntry, bool findAccepted=true)
		{
			SelectedDefectEntry selectedEntry = null;
            // Without a current entry the backward search starts at Maximum + 1 in the last lane
            // (ActiveLanes - 1), just past the range.
            if(currentEntry != null)
                selectedEntry = tickBar.FindAndSelectPreviousDefect(currentEntry.DefectPosition, currentEntry.Lane, findAccepted);
			else
                selectedEntry = tickBar.FindAndSelectPreviousDefect(Maximum+1, this.ActiveLanes-1, findAccepted);
			SetScrollerIfOutOfBounds(selectedEntry);
		}
		
		private void SetScrollerIfOutOfBounds(SelectedDefectEntry selectedEntry)
		{
            double scrollerCenteredStartPosition;
            // The scroller moves only for a found defect that is not in the Wasted state and lies
            // outside the visible window. It moves to the start position that WithinBoundaries
            // reports for centring that defect.
            if (selectedEntry != null
				&& selectedEntry.State != DefectAcceptedState.Wasted
                && !tickBar.WithinBoundaries(selectedEntry.DefectPosition, out scrollerCenteredStartPosition))
            {
				hScroller.Value = scrollerCenteredStartPosition;
            }
		}

		private void tickBar_EventClicked(double eventPosition, int track, int eventStorageIndex, int lane, int defectStorageIndex)
		{
			if (!ZoomSelectionCanvas.IsDraggingSelectionRect && !WasteSelectionCanvas.IsDraggingSelectionRect)
				if (_eventClicked!=null) _eventClicked(eventPosition, track, eventStorageIndex, lane, defectStorageIndex);
		}
		
		private void tickBar_UserWasteZoneClicked(nqUserWasteZone selected, nqUserWasteZone unselected)
		{
			if (_userWasteZoneClicked != null)
				_userWasteZoneClicked(selected, unselected);
		}
		private void tickBar_UserIgnoreZoneClicked(nqUserIgnoreZone selected, nqUserIgnoreZone unselected)
		{
			if (_userIgnoreZoneClicked != null)
				_userIgnoreZoneClicked(selected, unselected);
		}
		private void tickBar_LaneClicked(int selected, int unselected)
		{
			if (_laneClicked != null) 
				_laneClicked(selected, unselected);
		}
		private void TickBar_FreezeChanged(bool isFrozen)
		{
			if (FreezeChanged!=null)
				FreezeChanged(isFrozen);
		}
		
		private void hScroller_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Turns a click on the track into a jump to that spot; clicks within the button width
			// at either end are left to the scroll bar.
			ScrollBar s = (ScrollBar)sender;

			double totalWidth = s.ActualWidth;
			
            double mousePosition = e.GetPosition(s).X;

			// ignore clicks on scroll buttons
			if (mousePosition < actualScrollBarButtonsWidth || mousePosition >= totalWidth - actualScrollBarButtonsWidth) return;

			double thumbWidth = s.Track.Thumb.ActualWidth;
			double newTrackWidth = s.Track.ActualWidth - thumbWidth;
			// Example: ActualWidth 500, button width 17, track 466 and thumb 40 with a click at
			// 250 give 250 - 17 - 20 = 213 over 426, so Value becomes half of Maximum.
			double desiredThumbPosition = mousePosition - actualScrollBarButtonsWidth - thumbWidth / 2;
			s.Value = s.Maximum * (desiredThumbPosition / newTrackWidth);
		}
		#endregion
		#region IDefectBookmarksPresenter implementation

	    public void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
	    {
	        // The scroll bar draws the bookmarks.
	        hScroller.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
	    }

	    #endregion

        private void laneNumbers_LaneClicked(int selected, int unselected)
        {
        	// Shares the LaneClicked event with clicks coming from tickBar, so subscribers cannot
        	// tell the two sources apart.
        	if (_laneClicked != null) 
				_laneClicked(selected, unselected);
        }
    }
}
