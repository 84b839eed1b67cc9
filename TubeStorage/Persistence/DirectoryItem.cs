using System;

namespace TubeStorage.Persistence
{
  /// <summary>
  /// An item kept as one file in a watched directory: FileNameWithoutExt names the file, and
  /// CreationDate orders the items of a queue.
  /// </summary>
  public interface DirectoryItem
  {
    DateTime CreationDate { get; }
    string FileNameWithoutExt { get; set; }
  }
}
