namespace TubeStorage.Persistence
{
  /// <summary>
  /// A set of watched directory queues below one root folder. A derived class makes its queues
  /// in CreateQueues, through CreateQueue.
  /// </summary>
  public abstract class QLinkWatchingDirectories
  {
    protected QLinkWatchingDirectories(string rootPath)
    {
      Root = rootPath;
    }

    public string Root { get; }

    protected abstract void CreateQueues();

    /// <summary>
    /// Describes the queue folder; assigning the result to a WatchingDirectoryQueue of the item
    /// type opens the queue on that folder.
    /// </summary>
    protected WatchingDirectory CreateQueue(string path, string owner, string title)
    {
      return new WatchingDirectory(path, owner, title);
    }
  }

  /// <summary>
  /// The folder of a queue, with the owner written into its files and the title shown for it.
  /// </summary>
  public sealed class WatchingDirectory
  {
    public WatchingDirectory(string path, string owner, string title)
    {
      Path = path;
      Owner = owner;
      Title = title;
    }

    public string Path { get; }
    public string Owner { get; }
    public string Title { get; }
  }
}
