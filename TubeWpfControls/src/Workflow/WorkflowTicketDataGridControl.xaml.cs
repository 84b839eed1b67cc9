/*
 * Wraps a single DataGrid of queue items and exposes that grid's items, selection and
 * selection-changed event as the control's own. A click handler walks up from the clicked element
 * to its row and toggles that row's details. Refresh re-reads the grid's ItemsSource binding
 * before refreshing its item view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TubeSystem.Objects.Orders;

namespace TubeWpfControls.Workflow
{
  public partial class WorkflowTicketDataGridControl : UserControl
  {
    public static readonly DependencyProperty ItemsSourceProperty =
      DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(UserControl));


    public WorkflowTicketDataGridControl()
      {
      InitializeComponent();
      QueueItemsDataGrid.SelectionChanged += QueueItemsDataGrid_SelectionChanged;
      }

    private void QueueItemsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
      {
      // The grid's event is re-raised unchanged, so handlers receive the inner grid as sender, not
      // this control.
      if (SelectionChanged != null)
        SelectionChanged(sender, e);
      }

    private void ShowHideDetails(Object sender, RoutedEventArgs e)
      {
      Visual theTarget = sender as Visual;
      // The walk stops at the nearest DataGridRow ancestor; if no row is found by the top of the
      // tree, nothing changes.
      while (theTarget != null)
        {
        if (theTarget is DataGridRow)
          {
          DataGridRow target = (DataGridRow)theTarget;
          target.DetailsVisibility = target.DetailsVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
          return;
          }
        theTarget = VisualTreeHelper.GetParent(theTarget) as Visual;
        }
      }

    public void Refresh()
      {
      // UpdateTarget pushes the current bound source into the grid, and Items.Refresh then
      // rebuilds the view, so replaced or changed collections both show up.
      QueueItemsDataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
      QueueItemsDataGrid.Items.Refresh();
      }

    public event SelectionChangedEventHandler SelectionChanged;

    public IEnumerable ItemsSource
      {
      get { return (IEnumerable)GetValue(ItemsSourceProperty); }
      set { SetValue(ItemsSourceProperty, value); }
      }

    /// <summary>
    /// These members pass straight through to the inner grid, so reads and writes act on its live
    /// state.
    /// </summary>
    public ItemCollection Items
      {
      get
        {
        return QueueItemsDataGrid.Items;
        }
      }

    public int SelectedIndex
      {
      get
        {
        return QueueItemsDataGrid.SelectedIndex;
        }
      set
        {
        QueueItemsDataGrid.SelectedIndex = value;
        }
      }

    public IList SelectedItems
      {
      get
        {
        return QueueItemsDataGrid.SelectedItems;
        }
      }

    public Object SelectedItem
      {
      get
        {
        return QueueItemsDataGrid.SelectedItem;
        }
      }
    }
  }
