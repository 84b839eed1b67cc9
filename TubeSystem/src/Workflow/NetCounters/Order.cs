using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace TubeSystem.Workflow.NetCounters
{
  /// <summary>
  /// Holds one counter per roll in roll order, so roll number N sits at index N-1, and the
  /// order-wide totals are always rebuilt from those rolls.
  /// </summary>
  [Serializable]
  public class Order
  {
    /// <summary>
    /// Gets or sets the observable collection of all rolls of the current Order.
    /// </summary>
    public ObservableCollection<RollNetCounter> RollCounters { get; private set; } = new ObservableCollection<RollNetCounter>();

    /// <summary>
    /// Gets or sets the observable collection of the order overview counters.
    /// </summary>
    public ObservableCollection<OrderNetCounter> OrderCounters { get; private set; } = new ObservableCollection<OrderNetCounter>();

    /// <summary>
    /// Gets or sets the order overview counters instance.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public OrderNetCounter OrderOverview => OrderCounters[0];

    #region MaxNumberOfLanes

    /// <summary>
    /// Maximum number of lanes of all knife orders.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public System.Action<int> LanesChanged;
    public int MaxNumberOfLanes;

    #endregion MaxNumberOfLanes

    #region NettoCounters

    /// <summary>
    /// Gets the current netto label/repeat counter.
    /// </summary>
    public long TotalNettoLabels => OrderOverview.NettoLabelCounter;

    /// <summary>
    /// Gets the current netto repeat counter.
    /// </summary>
    public int TotalNettoRepeats => OrderOverview.NettoRepeatCounter;

    #endregion NettoCounters

    #region RollStructureChanged
    /// <summary>
    /// Gets the rolls changed event.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public System.Action RollsChanged;
    #endregion RollStructureChanged

    #region Constructor
    /// <summary>
    /// Initializes a new instance of the <see cref="Order"/> class.
    /// </summary>
    public Order()
    {
      // The constructor subscribes to a shared instance and nothing shown unsubscribes, so each
      // Order built, including the temporary one made by Load, stays reachable from it and keeps
      // receiving workflow updates.
      WebNetCountersSupport.CommunicationInstance.EvtWebNetCountersSupportChangedFromClient += UpdateRollWorkflowCounters;
      // OrderOverview reads index 0, so this collection must never be empty while the overview is
      // in use.
      OrderCounters.Add(new OrderNetCounter());
    }
    #endregion Constructor

    #region Serialization
    /// <summary>
    /// Resets this instance.
    /// </summary>
    public void Reset()
    {
      // Rolls are cleared but the overview object is reset in place, so subscribers holding
      // OrderOverview keep a valid reference.
      RollCounters.Clear();
      OrderOverview.Reset();
      MaxNumberOfLanes = 0;
      // Subscribers learn of the drop to zero lanes, which SetMaxNumberOfLaneColumns would never
      // raise because it only reports growth.
      RaiseLaneCountChanged();
    }

    /// <summary>
    /// Stores this instance as xml.
    /// </summary>
    /// <param name="orderName">Name of order to store.</param>
    public void Store(string orderName)
    {
      // A null order name stores to the shared config file instead of a per-job folder.
      string fileName = GetOrderFileName(orderName);

      TubeStorage.Xml.CustomXmlSerializer.SerializeToFile(this, fileName, TubeStorage.Xml.CustomXmlSerializer.EncodingEnum.HighAscii,
        "Test", nqTubeScanVersion.TubeScanAssemblyVersion, System.IO.FileOptions.WriteThrough);
    }

    /// <summary>
    /// Loads the specified order name.
    /// </summary>
    /// <param name="orderName">Name of the order.</param>
    public void Load(string orderName)
    {
      // The file is read into a separate instance and its contents moved across, so this object,
      // its collections and its event subscribers stay the same.
      var readMe = TubeStorage.Xml.CustomXmlDeserializer.DeserializeTypeFile<Order>(GetOrderFileName(orderName), TubeStorage.Xml.CustomXmlSerializer.EncodingEnum.HighAscii);

      SetValues(readMe);
    }

    /// <summary>
    /// Sets the values from an other instance.
    /// </summary>
    /// <param name="other">Instance where sets from.</param>
    private void SetValues(Order other)
    {
      // Both lists are emptied before copying; if the loaded file holds no order counter,
      // OrderOverview then throws on access.
      RollCounters.Clear();
      OrderCounters.Clear();

      MaxNumberOfLanes = other.MaxNumberOfLanes;

      foreach (var rollNetCounts in other.RollCounters)
      {
        // Lane counter indices are rebuilt after reading, since the deserialized counters are
        // reused directly rather than copied.
        rollNetCounts.UpdateLaneCounterIndices();
        RollCounters.Add(rollNetCounts);
      }

      foreach (var orderNetCounter in other.OrderCounters)
      {
        orderNetCounter.UpdateLaneCounterIndices();
        OrderCounters.Add(orderNetCounter);
      }

      // Only RollsChanged is raised here; LanesChanged is not, even though MaxNumberOfLanes may
      // have changed.
      RaiseRollsChanged();
    }

    /// <summary>
    /// Gets the name of the order file.
    /// </summary>
    /// <param name="orderName">Name of the order.</param>
    /// <returns>A string containing the order file name.</returns>
    private static string GetOrderFileName(string orderName)
    {
      // Example: orderName "JobA" gives pathJobs\JobA\netcounter.xml; null gives
      // pathRenlatixConfig\netcounter.xml.
      string fileName = System.IO.Path.Combine(nqDirectory.pathRenlatixConfig, "netcounter.xml");

      if (orderName != null)
      {
        fileName = System.IO.Path.Combine(
            new []{ nqDirectory.pathJobs, orderName, "netcounter.xml"});
      }

      return fileName;
    }
    #endregion Serialization

    #region MaxNumberOfLanes

    /// <summary>
    /// The lane maximum only grows; a roll with fewer lanes leaves it as is and raises no event.
    /// </summary>
    private void SetMaxNumberOfLaneColumns(int activeLanes)
    {
      if (activeLanes > MaxNumberOfLanes)
      {
        MaxNumberOfLanes = Math.Max(MaxNumberOfLanes, activeLanes);
        RaiseLaneCountChanged();
      }
    }

    private void RaiseLaneCountChanged()
    {
      LanesChanged?.Invoke(MaxNumberOfLanes);
    }

    #endregion MaxNumberOfLanes

    #region RollCounters
    /// <summary>
    /// The roll is appended, so callers must add rolls in roll-number order for index N-1 to match
    /// roll N.
    /// </summary>
    public void AddRoll(TubeSystem.Objects.Orders.RollTicket rollDescription, bool store = true)
    {
      RollCounters.Add(new RollNetCounter(rollDescription));
      SetMaxNumberOfLaneColumns(rollDescription.RepeatConfig.LaneCount);

      if (store)
      {
        // The product name of the roll ticket is used as the order folder name.
        Store(rollDescription.ProductName);
      }

      RaiseRollsChanged();
    }

    private void RaiseRollsChanged()
    {
      RollsChanged?.Invoke();
    }

    /// <summary>
    /// Calculates the rolls counters and updates the order counters.
    /// </summary>
    /// <param name="rollDefectHistory">The roll defect history provider.</param>
    /// <param name="rollNumber">The roll number.</param>
    /// <param name="activeLanes">The active lanes &lt; 1=all lanes good | 0=all lanes bad | &gt;0 lane active.</param>
    /// <param name="InspectionOffAsDefect">Inspection off does count as defect (2014-05-22 new process).</param>
    public void UpdateRollCounters(TubeRollHistory.PdfRollDefectHistory rollDefectHistory, int rollNumber, int activeLanes, bool InspectionOffAsDefect)
    {
      // Inspection counters are computed before the netto counters, which are recalculated after
      // them.
      CalculateRollInspectionCounters(rollDefectHistory, rollNumber, activeLanes, InspectionOffAsDefect);
      CalculateRollNetCounters(rollNumber, activeLanes);
    }

    /// <summary>
    ///  Calculates the rolls inspection counters.
    /// </summary>
    /// <param name="rollDefectHistory">The roll defect history.</param>
    /// <param name="rollNumber">The roll number.</param>
    /// <param name="activeLanes">The active lanes &lt; 1=all lanes good | 0=all lanes bad | &gt;0 lane active.</param>
    /// <param name="InspectionOffAsDefect">Inspection off does count as defect (2014-05-22 new process).</param>
    private void CalculateRollInspectionCounters(TubeRollHistory.PdfRollDefectHistory rollDefectHistory, int rollNumber, int activeLanes, bool InspectionOffAsDefect)
    {
      // A roll number beyond the rolls added so far is ignored; a roll number of 0 or less is not
      // guarded here and fails on the index.
      if (RollCounters.Count >= rollNumber)
      {
        RollCounters[rollNumber - 1].UpdateInspectionCounters(rollDefectHistory, activeLanes, InspectionOffAsDefect);

        // update order overview
        for (int lane = 0; lane < activeLanes; lane++)
        {
          int labelCounter = 0;

          // Example: rollNumber 3 sums lane counts of rolls 1 to 3, so the overview holds the
          // order total up to and including that roll.
          for (int roll = 0; roll < rollNumber; roll++)
          {
            labelCounter += RollCounters[roll].GetInspectionLabelCounter(lane);
          }

          OrderOverview.SetInspectionCounter(labelCounter, lane);
        }
      }
    }

    /// <summary>
    /// Calculates the rolls net counters and updates the order overview, calculated from the rolls netto counters.
    /// </summary>
    /// <param name="rollNumber">The roll number.</param>
    /// <param name="activeLanes">The active lanes.</param>
    private void CalculateRollNetCounters(int rollNumber, int activeLanes)
    {
      if (RollCounters.Count < rollNumber)
      {
        return;
      }

      // update roll
      double goodLength_m = 0.0;
      double totalLength_m = 0.0;
      int nettoRepeatCounter = 0;
      int inspectionGoodRepeatCounter = 0;
      int inspectionTotalRepeatCounter = 0;
      long nettoLabelCounter = 0;

      // update order counters, calculated from rolls netto counters
      for (int roll = 0; roll < rollNumber; roll++)
      {
        // Every earlier roll is recalculated with the current active lane count, not the count it
        // was produced with.
        RollCounters[roll].UpdateNettoCounters(activeLanes);

        goodLength_m += RollCounters[roll].GoodLength_m;
        totalLength_m += RollCounters[roll].TotalLength_m;
        nettoRepeatCounter += RollCounters[roll].NettoRepeatCounter;
        inspectionGoodRepeatCounter += RollCounters[roll].InspectionGoodRepeatCounter;
        inspectionTotalRepeatCounter += RollCounters[roll].InspectionTotalRepeatCounter;
        nettoLabelCounter += RollCounters[roll].NettoLabelCounter;
      }

      // update order counters, calculated from rolls netto counters
      OrderOverview.SetGoodLength(goodLength_m);
      OrderOverview.SetTotalLength(totalLength_m);
      OrderOverview.SetNettoRepeatCounter(nettoRepeatCounter);
      OrderOverview.SetInspectionGoodRepeatCounter(inspectionGoodRepeatCounter);
      OrderOverview.SetInspectionTotalRepeatCounter(inspectionTotalRepeatCounter);
      OrderOverview.SetNettoLabelCounter(nettoLabelCounter);
    }
    #endregion RollCounters

    public void UpdateRollWorkflowCounters(WebNetCountersSupport workflowCounters)
    {
      int rollNumber = workflowCounters.rollDescription.RollNumber;

      // Workflow updates for unknown or non-positive roll numbers are dropped silently.
      if ((RollCounters.Count >= rollNumber) && (rollNumber > 0))
      {
        RollCounters[rollNumber - 1].UpdateWorkflowCounters(workflowCounters);
      }
    }
  }
}
