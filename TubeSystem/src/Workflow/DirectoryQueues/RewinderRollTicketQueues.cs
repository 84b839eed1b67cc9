using System.IO;
using TubeStorage.Persistence;

namespace TubeSystem.Workflow.DirectoryQueues
{
  /// <summary>
  /// Provides all watching directories instances used in TubeScan for Repetitions as rewinder mode.
  /// </summary>
  public class RewinderRollTicketQueues : QLinkWatchingDirectories
  {
    #region Fields

    /// <summary>
    /// Both queues stay null until CreateQueues runs from the constructor.
    /// </summary>
    private WatchingDirectoryQueue<TubeSystem.Objects.Orders.RollTicket> rollTicketQueueSealed = null;
    private WatchingDirectoryQueue<TubeSystem.Objects.Orders.RollTicket> rollTicketQueueGarbage = null;
    #endregion Fields

    #region Properties

    public WatchingDirectoryQueue<TubeSystem.Objects.Orders.RollTicket> Sealed
    {
      get { return rollTicketQueueSealed; }
    }
    public WatchingDirectoryQueue<TubeSystem.Objects.Orders.RollTicket> Removed
    {
      get { return rollTicketQueueGarbage; }
    }

    #endregion Properties

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="RewinderRollTicketQueues"/> class.
    /// </summary>
    /// <param name="rootPath">The root path.</param>
    public RewinderRollTicketQueues(string rootPath) : base(rootPath)
    {
      // The base constructor runs first, so the queue properties return null when the base
      // constructor itself calls them.
      CreateQueues();
    }

    #endregion Constructor

    #region CreateQueues

    protected override void CreateQueues()
    {
      // Both queues share one owner name and differ only by subfolder under Root and by display
      // label.
      this.rollTicketQueueSealed = CreateQueue(Path.Combine(this.Root, nqDirectory.PathMailQueueSealed), "TestMachine", "Sealed rolls");
      this.rollTicketQueueGarbage = CreateQueue(Path.Combine(this.Root, nqDirectory.PathMailQueueDeleted), "TestMachine", "Removed rolls");
    }
    #endregion CreateQueues
  }
}
