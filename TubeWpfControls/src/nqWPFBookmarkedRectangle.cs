/*
 * Border that, while loaded, places a nqWPFBookmarksFullAdorner over itself in the adorner layer,
 * keeps it the same size and forwards bookmark data to it through NotifyUpdate. The adorner is
 * shown only while both BookmarksVisibility and the border are visible; it is created on Loaded
 * and removed and disposed on Unloaded. SetParentAsControlState must be called before Loaded,
 * because the adorner receives the state only when it is created.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Threading;
using TubeContracts.Rollmap;
using TubeSystem.Objects;

namespace TubeWpfControls
{
	public class nqWPFBookmarkedRectangle : System.Windows.Controls.Border, IDefectBookmarksPresenter
	{
		private bool bookmarksVisibility = true;
		public nqWPFBookmarksFullAdorner rectAdorner;
		private IWpfRollMapControlState ParentAsControlState;
		
		public nqWPFBookmarkedRectangle()
		{
			Loaded += nqWPFBookmarkedRectangle_Loaded;
			Unloaded += nqWPFBookmarkedRectangle_Unloaded;
			IsVisibleChanged += nqWPFBookmarkedRectangle_IsVisibleChanged;
		}

		public void SetParentAsControlState(IWpfRollMapControlState aParentAsControlState)
		{
			ParentAsControlState = aParentAsControlState;
		}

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

		private void BookmarkVisibilityChanged()
		{
			if (rectAdorner != null)
			{
				// May be called from any thread; the update is marshalled synchronously to the UI
				// thread.
				if (Dispatcher.CheckAccess())
				{
					var visibility = bookmarksVisibility && Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
					rectAdorner.Visibility = visibility;
					rectAdorner.InvalidateVisual();
				}
				else
					Dispatcher.Invoke(new Action(BookmarkVisibilityChanged), DispatcherPriority.Normal);
			}
		}

		private void SetAdornerVisibility(bool myVisibility)
		{
			rectAdorner.Visibility = myVisibility && bookmarksVisibility ? Visibility.Visible : Visibility.Hidden;
		}

		private void nqWPFBookmarkedRectangle_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// e.NewValue is the new IsVisible, which also turns false when an ancestor is hidden.
			if (rectAdorner != null)
				SetAdornerVisibility((bool)(e.NewValue));
		}

		void nqWPFBookmarkedRectangle_Loaded(object sender, RoutedEventArgs e)
		{
			// An existing adorner is kept, so a second Loaded does not create a second
			// adorner.
			if (rectAdorner != null)
				return;

			AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
			rectAdorner = new nqWPFBookmarksFullAdorner(this, ParentAsControlState);
			SetAdornerVisibility(bookmarksVisibility);

			layer.Add(rectAdorner);
			// Mouse input passes through the adorner to the border and the controls beneath.
			rectAdorner.IsHitTestVisible = false;
			// Subscribed together with creating the adorner and removed on Unloaded before the
			// adorner is cleared, so the handler is registered once and only while rectAdorner is
			// set.
			this.SizeChanged += nqWPFBookmarkedRectangle_SizeChanged;
		}
		void nqWPFBookmarkedRectangle_Unloaded(object sender, RoutedEventArgs e)
		{
			// After Unloaded, rectAdorner is null and NotifyUpdate would throw until the control
			// loads again.
			this.SizeChanged -= nqWPFBookmarkedRectangle_SizeChanged;
			if (rectAdorner != null)
			{
				AdornerLayer layer = AdornerLayer.GetAdornerLayer(this);
				layer.Remove(rectAdorner);
				rectAdorner.Dispose();
				rectAdorner = null;
			}
		}
		void nqWPFBookmarkedRectangle_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			rectAdorner.Width = e.NewSize.Width;
			rectAdorner.Height = e.NewSize.Height;
		}

		public void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
		{
			rectAdorner.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
		}
	}
}
