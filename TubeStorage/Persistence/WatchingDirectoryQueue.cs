using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TubeStorage.Xml;

namespace TubeStorage.Persistence
{
  /// <summary>
  /// A queue of items kept as XML files (FileNameWithoutExt + ".xml") in one folder, oldest
  /// CreationDate first. The folder is watched: Changed is raised whenever a file in it is
  /// added, changed, renamed or removed, by this queue or by anyone else.
  /// </summary>
  public class WatchingDirectoryQueue<T> : IDisposable where T : class, DirectoryItem
  {
    private const string Extension = ".xml";
    private readonly FileSystemWatcher watcher;

    public WatchingDirectoryQueue(WatchingDirectory directory)
    {
      Directory = directory;
      System.IO.Directory.CreateDirectory(directory.Path);

      watcher = new FileSystemWatcher(directory.Path, "*" + Extension);
      watcher.Created += OnChanged;
      watcher.Changed += OnChanged;
      watcher.Deleted += OnChanged;
      watcher.Renamed += OnChanged;
      watcher.EnableRaisingEvents = true;
    }

    public static implicit operator WatchingDirectoryQueue<T>(WatchingDirectory directory)
    {
      return new WatchingDirectoryQueue<T>(directory);
    }

    public WatchingDirectory Directory { get; }

    public event Action<WatchingDirectoryQueue<T>> Changed;

    /// <summary>
    /// The items now in the folder, oldest first. A file that cannot be read (e.g. while it is
    /// still being written) is left out until the next look.
    /// </summary>
    public IList<T> Items
    {
      get
      {
        var items = new List<T>();
        foreach (string file in System.IO.Directory.GetFiles(Directory.Path, "*" + Extension))
        {
          try
          {
            var item = CustomXmlDeserializer.DeserializeTypeFile<T>(file);
            item.FileNameWithoutExt = Path.GetFileNameWithoutExtension(file);
            items.Add(item);
          }
          catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException)
          {
            Trace.TraceWarning("Queue item {0} not read: {1}", file, ex.Message);
          }
        }
        return items.OrderBy(x => x.CreationDate).ToList();
      }
    }

    /// <summary>
    /// Writes the item into the folder, replacing an item of the same file name.
    /// </summary>
    public void Enqueue(T item)
    {
      CustomXmlSerializer.SerializeToFile(item, FileOf(item), CustomXmlSerializer.EncodingEnum.Utf8, Directory.Owner, null, FileOptions.WriteThrough);
    }

    public void Remove(T item)
    {
      File.Delete(FileOf(item));
    }

    public void Dispose()
    {
      watcher.Dispose();
    }

    private string FileOf(T item)
    {
      return Path.Combine(Directory.Path, item.FileNameWithoutExt + Extension);
    }

    private void OnChanged(object sender, FileSystemEventArgs e)
    {
      Changed?.Invoke(this);
    }
  }
}
