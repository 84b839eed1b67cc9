using System;
using System.Collections.Generic;

namespace TubeStorage.Binary.BaseGenericClasses
{
  /// <summary>
  /// A list stored as its count and its tagged items. It counts local changes; while it has any,
  /// GetRemoteMask reports its update bit, so a remote side can tell which lists to fetch.
  /// </summary>
  [Serializable]
  public class BinaryList<T> : List<T>, IBinaryList
  {
    private readonly int remoteUpdateBit = -1;
    private long localChanges;

    public BinaryList() { }
    public BinaryList(int capacity) : base(capacity) { }
    public BinaryList(int capacity, int remoteUpdateBit) : base(capacity)
    {
      this.remoteUpdateBit = remoteUpdateBit;
    }

    /// <summary>
    /// The type written for this list, so a read creates the same list type again.
    /// </summary>
    public virtual Type FullType
    {
      get { return GetType(); }
    }

    public void IncrementLocalChanges()
    {
      localChanges++;
    }

    public void ResetLocalChanges()
    {
      localChanges = 0;
    }

    /// <summary>
    /// The update bit as a mask while there are local changes, else 0; a list made without an
    /// update bit always gives 0.
    /// </summary>
    public long GetRemoteMask()
    {
      return (localChanges != 0 && remoteUpdateBit >= 0) ? (1L << remoteUpdateBit) : 0;
    }
  }

  /// <summary>
  /// What the type IO needs of any BinaryList, whatever its item type.
  /// </summary>
  public interface IBinaryList : System.Collections.IList
  {
    Type FullType { get; }
  }
}
