/*
 * Shows an order's net counters in two data grids and forwards roll, inspection, load and store
 * calls to a NetCounters Order that also serves as the binding source. The constructor creates an
 * empty order, binds it and starts a two-second view timer. While the control is visible, each
 * tick refreshes both grids and gives their first columns one common width. Reloading resets the
 * order before loading it by name, and the loaded roll count sets the returned number.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TubeSystem.Workflow.NetCounters;
using TubeSystem.Objects.Orders;
using TubeRollHistory;
using System.Windows.Threading;
using TubeUtilities.Extensions;

namespace TubeWpfControls.Workflow
{
  public partial class WPFOrderNetCountersControl : UserControl
  {
    DispatcherTimer UpdateViewTimer;

    void initUpdateViewTimer()
      {
      // Running on the dispatcher current at construction makes each tick execute on the thread
      // that owns the grids, and Background priority lets input and rendering go first.
      UpdateViewTimer = new DispatcherTimer(new TimeSpan(0, 0, 2), DispatcherPriority.Background, UpdateViewTimer_Tick, Dispatcher.CurrentDispatcher);
      UpdateViewTimer.IsEnabled = true;
      }

    private void UpdateViewTimer_Tick(object sender, EventArgs e)
      {
      // Hidden controls skip the refresh, so a tick costs nothing until the control is shown
      // again.
      if (this.IsVisible)
        ActualizeView();
      }
    
    public WPFOrderNetCountersControl()
      {
      Order = new TubeSystem.Workflow.NetCounters.Order();
      // The data context is set before InitializeComponent, so XAML bindings resolve against a
      // real order from the start.
      this.DataContext = Order;
      InitializeComponent();
      initUpdateViewTimer();
      }

    /// <summary>
    /// Shows and counts into the given order instead; the view timer of the constructor goes on.
    /// </summary>
    internal void initialize(TubeSystem.Workflow.NetCounters.Order order)
      {
      Order = order;
      this.DataContext = order;
      }

    public TubeSystem.Workflow.NetCounters.Order Order { get; private set; }

    public void AddRoll(RollTicket rollDescription, bool store = true)
      {
      Order.AddRoll(rollDescription, store);
      }

    public void UpdateRollInspectionCounters(PdfRollDefectHistory rollDefectHistory, int rollNumber, int activeLanes, bool InspectionOffAsDefect)
      {
      Order.UpdateRollCounters(rollDefectHistory, rollNumber, activeLanes, InspectionOffAsDefect);
      }

    public void ResetOrderData(String newOrderName)
      {
      Order.Reset();
      }


    public int ReloadOrderData(String newOrderName)
      {
      // The order is reset first, so a load that fails leaves no counters from the previous order.
      ResetOrderData(newOrderName);

      // Any load exception is swallowed, and the caller still gets a number based on whatever the
      // order now holds.
      try
        {
        Order.Load(newOrderName); // load Data into dataset
        }
      catch (Exception)
        {
        }
      // With three roll counters loaded this returns 4.
      return Order.RollCounters.Count + 1;
      }

    public void Store(String orderName)
      {
      Order.Store(orderName);
      }

    internal void ActualizeView()
      {
      NetCounterRollsDataGrid.Items.Refresh();
      NetCounterWebDataGrid.Items.Refresh();
      ActualizeColumnWidths();
      }
    private void ActualizeColumnWidths()
      {
      // Only column 0 of each grid is matched, so the first columns of the rolls grid and the web
      // grid line up.
      DataGridLength RollWidth = NetCounterRollsDataGrid.Columns[0].Width;
      DataGridLength WebWidth = NetCounterWebDataGrid.Columns[0].Width;

      // A positive result copies the web width to the rolls grid, and a negative result copies the
      // rolls width to the web grid.
      int compareResult = WebWidth.CompareTo(RollWidth);
      if (compareResult == 0)
        return;

      if (compareResult > 0)
        {
        NetCounterRollsDataGrid.Columns[0].Width = WebWidth;
        return;
        }
      if (compareResult < 0)
        NetCounterWebDataGrid.Columns[0].Width = RollWidth;
      }

    public long TotalNettoLabels
      {
      get { return Order.TotalNettoLabels; }
      }

    public int TotalNettoRepeats
      {
      get { return Order.TotalNettoRepeats; }
      }

    }
  }
