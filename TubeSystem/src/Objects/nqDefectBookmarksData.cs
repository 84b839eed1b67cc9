/*
 * Keeps three sets of bookmark positions: red defect positions, blue reference positions, and a
 * list of inspection off/on intervals, each guarded by its own lock object. Each add or clear
 * method changes its set under the matching lock and then notifies the registered presenters with
 * the current direction. An interval whose On is double.MaxValue is still open, and an on bookmark
 * closes the last interval. Only the off/on list goes through IBinaryAccess; the red and blue
 * lists are not written or read there.
 */
using System;
using System.Collections.Generic;
using System.IO;

using TubeContracts.Rollmap;
using TubeStorage.Binary;

namespace TubeSystem.Objects
{
  /// <summary>
  /// Handles bookmarks changes and notifies the in data presenters to update.
  /// Bookmarks contain red defect, blue reference and black off/on bookmarks.
  /// </summary>
  public class nqDefectBookmarksData : TubeStorage.Binary.IBinaryAccess, IDefectBookmarksData
	{
    private readonly nqBookmarksPresentersRegistrar BookmarksPresentersRegistrar;
    public readonly DefectsData Parent;

    public object defectBookmarksLock;
    public object referenceBookmarksLock;
    public object offOnBookmarksLock;
    private double lastBookmarkPosition;

    public readonly List<double> RedCollection;
    public readonly List<double> BlueCollection;
    public nqListOffOn InspectionOffOnCollection;
    private int _fixedStorageSize;

    private bool reverseDirection = false;

    public nqDefectBookmarksData(DefectsData aParent, nqBookmarksPresentersRegistrar aBookmarksPresentersRegistrar)
    {
      defectBookmarksLock = new object();
      referenceBookmarksLock = new object();
      offOnBookmarksLock = new object();

      // Double.MinValue means the first defect bookmark can never be skipped as a repeat.
      lastBookmarkPosition = Double.MinValue;

      RedCollection = new List<double>(20000);
      BlueCollection = new List<double>(200);
      InspectionOffOnCollection = new nqListOffOn(200, 0);

      (InspectionOffOnCollection as List<nqOffOn>).Add(new nqOffOn { Off = 0, On = double.MaxValue });

      // Nothing here changes this value, so BinaryRead, BinaryWrite and StorageSize all report -1.
      _fixedStorageSize = -1;

      Parent = aParent;
      BookmarksPresentersRegistrar = aBookmarksPresentersRegistrar;
    }

    private void NotifyAllBookmarksPresentersToUpdate()
    {
      if (BookmarksPresentersRegistrar != null)
      {
        BookmarksPresentersRegistrar.NotifyAllPresentersToUpdate(reverseDirection, this);
      }
    }

    /// <summary>
    /// Changes direction.
    /// </summary>
    public bool ReverseDirection
    {
      get
      {
        return reverseDirection;
      }
      set
      {
        // Assigning the current value again sends no notification.
        if (value != reverseDirection)
        {
          reverseDirection = value;
          NotifyAllBookmarksPresentersToUpdate();
        }
      }
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void AddNewDefectBookmark(double defectBookmarkPosition)
    {
      // Only a repeat of the immediately preceding position is skipped; a position seen earlier is
      // added again once another position has come between.
      if (lastBookmarkPosition != defectBookmarkPosition)
      {
        lock (defectBookmarksLock)
        {
          RedCollection.Add(defectBookmarkPosition);
        }

        lastBookmarkPosition = defectBookmarkPosition;
        NotifyAllBookmarksPresentersToUpdate();
      }
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void AddNewReferenceBookmark(double referenceBookmarkPosition)
    {
      lock (referenceBookmarksLock)
      {
        BlueCollection.Add(referenceBookmarkPosition);
      }

      NotifyAllBookmarksPresentersToUpdate();
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void AddNewInspectionOffBookmark(double offBookmarkPosition)
    {
      lock (offOnBookmarksLock)
      {
        if (InspectionOffOnCollection.Count > 0)
        {
          var last = InspectionOffOnCollection[InspectionOffOnCollection.Count - 1];

          // Example: last interval {Off 10, On 25}; an off at 30 appends {30, MaxValue}, while an
          // off at 20 reopens the last interval as {10, MaxValue}.
          if (offBookmarkPosition > last.On)
          {
            InspectionOffOnCollection.Add(new nqOffOn { Off = offBookmarkPosition, On = double.MaxValue });
          }
          else
          {
            // Otherwise the off position falls at or before the current on point, so the last
            // interval stays or becomes open-ended.
            last.On = double.MaxValue;
          }
        }
        else
        {
          // An empty list, possible after Clear, simply gets a new open interval.
          InspectionOffOnCollection.Add(new nqOffOn { Off = offBookmarkPosition, On = double.MaxValue });
        }
      }

      NotifyAllBookmarksPresentersToUpdate();
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void AddNewInspectionOnBookmark(double onBookmarkPosition)
    {
      // With no interval, inspection is already on and there is nothing to close.
      lock (offOnBookmarksLock)
      {
        if (InspectionOffOnCollection.Count > 0)
          InspectionOffOnCollection[InspectionOffOnCollection.Count - 1].On = onBookmarkPosition;
      }

      NotifyAllBookmarksPresentersToUpdate();
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void NewBookmarksRange()
    {
      NotifyAllBookmarksPresentersToUpdate();
    }

    /// <summary>
    /// Call from QLink thread.
    /// </summary>
    public void Clear()
    {
      lock (defectBookmarksLock)
      {
        RedCollection.Clear();
      }

      lock (referenceBookmarksLock)
      {
        BlueCollection.Clear();
      }

      lock (offOnBookmarksLock)
      {
        // Clear keeps an open off state: if the last interval was open, the list restarts with one
        // open interval from 0; otherwise it ends empty.
        bool open = true;
        if (InspectionOffOnCollection.Count == 0)
          open = false;
        else 
        {
          if (InspectionOffOnCollection[InspectionOffOnCollection.Count - 1].On != double.MaxValue)
            open = false;
        }
          
        InspectionOffOnCollection.Clear();
        if (open)
          InspectionOffOnCollection.Add(new nqOffOn { Off = 0, On = double.MaxValue });
      }

      NotifyAllBookmarksPresentersToUpdate();
    }

    int IBinaryAccess.BinaryRead(TubeStorage.Binary.IBinaryTypeIO io, BinaryReader reader, short aObjectVersion)
    {
      // Replaces the off/on list with the instance read from the stream.
      InspectionOffOnCollection = io.BinaryRead(reader);

      return _fixedStorageSize;
    }

    int IBinaryAccess.BinaryWrite(TubeStorage.Binary.IBinaryTypeIO io, BinaryWriter writer)
    {
      io.BinaryWrite<nqListOffOn>(writer, InspectionOffOnCollection);

      return _fixedStorageSize;
    }

    short IBinaryBase.Version
    {
      get
      {
        // The version is always 0 and the setter ignores its value.
        return 0;
      }
      set
      {
      }
    }

    bool IBinaryBase.IsFixedSize
    {
      get
      {
        return false;
      }
    }

    int IBinaryBase.StorageSize
    {
      get
      {
        return _fixedStorageSize;
      }
    }
  }
}
