/*
 * A scroll bar that draws bookmark marks over its Track through an adorner. The adorner is created
 * when the bar loads, resized to follow the Track, and removed and disposed on unload. Before it
 * exists and after it is disposed, visibility changes and NotifyUpdate calls are ignored. It is
 * shown only when BookmarksVisibility is true and the bar itself is visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using TubeContracts.Rollmap;

namespace TubeWpfControls
{
    [UsableDuringInitialization(true)]
    public class nqWPFScrollBar : ScrollBar, IDefectBookmarksPresenter
    {
        #region Constructor

        public nqWPFScrollBar()
            : base()
        {
            Loaded += new RoutedEventHandler(nqWPFScrollBar_Loaded);
            Unloaded += new RoutedEventHandler(nqWPFScrollBar_Unloaded);
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(nqWPFScrollBar_IsVisibleChanged);
        }

        #endregion

        #region Properties
        private bool bookmarksVisibility;
        /// <summary>
        /// Setting the same value does nothing; a change updates the adorner, marshalled to the UI
        /// thread.
        /// </summary>
        public bool BookmarksVisibility
        {
            get
            {
                return bookmarksVisibility;
            }
            set
            {
                if (value != bookmarksVisibility)
                {
                    bookmarksVisibility = value;
                    BookmarkVisibilityChanged();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Re-invokes itself synchronously on the dispatcher when called off the UI thread. Here
        /// the bar's Visibility property decides, whereas the IsVisibleChanged path uses the
        /// effective IsVisible value.
        /// </summary>
        private void BookmarkVisibilityChanged()
        {
            if (sbAdorner != null)
            {
                if (this.Dispatcher.CheckAccess())
                {
                    Visibility vis = bookmarksVisibility && Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
                    sbAdorner.Visibility = vis;
                    sbAdorner.InvalidateVisual();
                }
                else
                {
                    this.Dispatcher.Invoke(new Action(BookmarkVisibilityChanged), DispatcherPriority.Normal);
                }
            }
        }
        /// <summary>
        /// Callers must ensure sbAdorner is not null.
        /// </summary>
        private void SetAdornerVisibility(bool myVisibility)
        {
            sbAdorner.Visibility = myVisibility && bookmarksVisibility ? Visibility.Visible : Visibility.Hidden;
        }

        #endregion

        #region Adorner

        public nqWPFBookmarksAdorner sbAdorner;

        private IWpfRollMapControlState ParentAsControlState;
        /// <summary>
        /// Must be called before the bar loads, because the state is handed to the adorner only
        /// when the Loaded handler creates it.
        /// </summary>
        protected internal void SetParentAsControlState(IWpfRollMapControlState aParentAsControlState)
        {
            ParentAsControlState = aParentAsControlState;
        }

        void nqWPFScrollBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sbAdorner != null)
            {
                SetAdornerVisibility((bool)e.NewValue);
            }
        }

        /// <summary>
        /// Runs once because it unsubscribes itself. It builds the adorner over the Track and
        /// applies the current visibility before adding it to the layer. It then turns off hit
        /// testing so clicks reach the scroll bar, and keeps the adorner sized to the Track from
        /// then on.
        /// </summary>
        void nqWPFScrollBar_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= new RoutedEventHandler(nqWPFScrollBar_Loaded);
            AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(Track);
            sbAdorner = new nqWPFBookmarksAdorner(Track, ParentAsControlState);
            SetAdornerVisibility(bookmarksVisibility);
            aLayer.Add(sbAdorner);
            sbAdorner.IsHitTestVisible = false;
            Track.SizeChanged += new SizeChangedEventHandler(Track_SizeChanged);
        }


        /// <summary>
        /// Also runs once. It removes the adorner and detaches the size handler, then disposes the
        /// adorner and sets it to null so later calls become no-ops.
        /// </summary>
        void nqWPFScrollBar_Unloaded(object sender, RoutedEventArgs e)
        {
            Unloaded -= new RoutedEventHandler(nqWPFScrollBar_Unloaded);
            if (sbAdorner != null)
            {
                AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(this);
                if (aLayer != null)
                {
                    aLayer.Remove(sbAdorner);
                }
                Track.SizeChanged -= new SizeChangedEventHandler(Track_SizeChanged);
                sbAdorner.Dispose();
                sbAdorner = null;
            }
        }

        void Track_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            sbAdorner.Width = e.NewSize.Width;
            sbAdorner.Height = e.NewSize.Height;
        }


        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
        }
        #endregion

        #region IDefectBookmarksPresenter Members

        /// <summary>
        /// Before the bar loads, or after it unloads, the update is dropped.
        /// </summary>
        public void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
        {
            if (sbAdorner != null)
                sbAdorner.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
        }

        #endregion
    }
}
