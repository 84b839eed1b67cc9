/*
 * A marker holds a distance, colour and width, keeps a frozen Pen rebuilt from colour and width,
 * and raises PropertyChanged(false) only when a setter receives a different value. The collection
 * wraps a List and implements both generic and non-generic IList, so it can act as a XAML content
 * container. It attaches its own handler to each marker it takes in and re-raises a single
 * collection-level PropertyChanged(false) for both marker edits and membership changes, detaching
 * the handler when a marker leaves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Markup;

namespace TubeWpfControls.RollMap
{
    /// <summary>
    /// Defines a Distance and Color to arrange markers on the current roll map
    /// </summary>
    public class nqRollMapMarker : IWpfRollMapPropertyChanged
    {
        private double mDistance;
        /// <summary>
        /// The distance of each pipe
        /// </summary>
        public double Distance
        {
            get { return mDistance; }
            set
            {
                // Exact comparison means assigning the current value again raises no event.
                if (value != mDistance)
                {
                    mDistance = value;
                    _firePropertyChangedEvent();
                }
            }
        }

        private Color mColor;
        /// <summary>
        /// The color of each pipe
        /// </summary>
        public Color Color
        {
            get { return mColor; }
            set
            {
                if (value != mColor)
                {
                    mColor = value;
                    // The pen is rebuilt before the event fires, so handlers already see the new
                    // pen.
                    _createPen();
                    _firePropertyChangedEvent();
                }
            }
        }

        /// <summary>
        /// Matches the DefaultValue attribute, which lets designers and serializers treat 0.5 as
        /// the unset state.
        /// </summary>
        private double mWidth = 0.5;
        /// <summary>
        /// The Width of each pipe
        /// </summary>
        [DefaultValue(0.5)]
        public double Width
        {
            get { return mWidth; }
            set
            {
                if (value != mWidth)
                {
                    mWidth = value;
                    _createPen();
                    _firePropertyChangedEvent();
                }
            }
        }

        /// <summary>
        /// A new brush and pen are created and frozen each time, making the pen unmodifiable and
        /// readable from other threads; the old pen is replaced, never altered.
        /// </summary>
        protected void _createPen()
        {
            Pen = new Pen(new SolidColorBrush(mColor), mWidth);
            Pen.Freeze();
        }

        /// <summary>
        /// Stays null until Color or Width is assigned a value different from its current one,
        /// since only those setters call _createPen.
        /// </summary>
        protected internal Pen Pen;

        public event Action<bool> PropertyChanged;

        protected void _firePropertyChangedEvent()
        {
            if (PropertyChanged != null)
                PropertyChanged(false);
        }
    }

    /// <summary>
    /// Collection of Color markers/Pipe separators
    /// </summary>
    [ContentProperty("Markers")]
    public class nqRollMapMarkerCollection : IList<nqRollMapMarker>, IList, IWpfRollMapPropertyChanged
    {
        /// <summary>
        /// Edits made directly on this list bypass handler attachment and raise no change event.
        /// </summary>
        public List<nqRollMapMarker> Markers;

        /// <summary>
        /// The marker's flag is ignored and the collection always forwards false.
        /// </summary>
        private void item_PropertyChanged(bool changesSize)
        {
            _firePropertyChanged();
        }
        public event Action<bool> PropertyChanged;
        protected void _firePropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(false);
        }

        public nqRollMapMarkerCollection()
        {
            Markers = new List<nqRollMapMarker>();
        }

        public nqRollMapMarkerCollection(int capacity)
        {
            Markers = new List<nqRollMapMarker>(capacity);
        }

        /// <summary>
        /// Detaching before attaching keeps exactly one handler on a marker that was already
        /// subscribed; the return value is the new last index, e.g. 2 when two markers were present
        /// before.
        /// </summary>
        int IList.Add(object value)
        {
            nqRollMapMarker i = (nqRollMapMarker)value;
            Markers.Add(i);
            i.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            i.PropertyChanged += new Action<bool>(item_PropertyChanged);
            _firePropertyChanged();
            return Markers.Count - 1;
        }

        /// <summary>
        /// Handlers are detached from every marker first so the removed markers no longer notify
        /// this collection.
        /// </summary>
        void IList.Clear()
        {
            foreach (nqRollMapMarker i in Markers)
                i.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            Markers.Clear();
            _firePropertyChanged();
        }

        bool IList.Contains(object value)
        {
            return Markers.Contains((nqRollMapMarker)value);
        }

        int IList.IndexOf(object value)
        {
            return Markers.IndexOf((nqRollMapMarker)value);
        }

        /// <summary>
        /// Same detach-then-attach order as Add, so repeated insertion of one marker leaves one
        /// handler.
        /// </summary>
        void IList.Insert(int index, object value)
        {
            nqRollMapMarker i = (nqRollMapMarker)value;
            i.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            i.PropertyChanged += new Action<bool>(item_PropertyChanged);
            Markers.Insert(index, (nqRollMapMarker)value);
            _firePropertyChanged();
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// The change event is raised whether or not the marker was actually in the list.
        /// </summary>
        void IList.Remove(object value)
        {
            ((nqRollMapMarker)value).PropertyChanged -= new Action<bool>(item_PropertyChanged);
            Markers.Remove((nqRollMapMarker)value);
            _firePropertyChanged();
        }

        void IList.RemoveAt(int index)
        {
            // The handler is detached through the index before RemoveAt, because afterwards that
            // index refers to the next marker.
            Markers[index].PropertyChanged -= new Action<bool>(item_PropertyChanged);
            Markers.RemoveAt(index);
            _firePropertyChanged();
        }

        object IList.this[int index]
        {
            get
            {
                return Markers[index];
            }
            set
            {
                // Routes through the public typed indexer so handler swapping happens in one
                // place; a non-marker value throws InvalidCastException at the cast.
                this[index] = (nqRollMapMarker)value;
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            (Markers as ICollection).CopyTo(array, index);
        }

        int ICollection.Count
        {
            get { return Markers.Count; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return null; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)Markers).GetEnumerator();
        }

        int IList<nqRollMapMarker>.IndexOf(nqRollMapMarker item)
        {
            return Markers.IndexOf(item);
        }

        void IList<nqRollMapMarker>.Insert(int index, nqRollMapMarker item)
        {
            item.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            item.PropertyChanged += new Action<bool>(item_PropertyChanged);
            Markers.Insert(index, item);
            _firePropertyChanged();
        }

        void IList<nqRollMapMarker>.RemoveAt(int index)
        {
            Markers[index].PropertyChanged -= new Action<bool>(item_PropertyChanged);
            Markers.RemoveAt(index);
            _firePropertyChanged();
        }

        nqRollMapMarker IList<nqRollMapMarker>.this[int index]
        {
            get
            {
                return Markers[index];
            }
            set
            {
                // Delegates to the public indexer for the same handler swap and event.
                this[index] = value;
            }
        }

        void ICollection<nqRollMapMarker>.Add(nqRollMapMarker item)
        {
            // Appends, attaches the collection's handler and then raises the change event.
            Markers.Add(item);
            item.PropertyChanged += new Action<bool>(item_PropertyChanged);
            _firePropertyChanged();
        }

        void ICollection<nqRollMapMarker>.Clear()
        {
            foreach (nqRollMapMarker i in Markers)
                i.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            // Like IList.Clear, this clear raises a change event.
            Markers.Clear();
            _firePropertyChanged();
        }

        bool ICollection<nqRollMapMarker>.Contains(nqRollMapMarker item)
        {
            return Markers.Contains(item);
        }

        void ICollection<nqRollMapMarker>.CopyTo(nqRollMapMarker[] array, int arrayIndex)
        {
            Markers.CopyTo(array, arrayIndex);
        }

        int ICollection<nqRollMapMarker>.Count
        {
            get { return Markers.Count; }
        }

        bool ICollection<nqRollMapMarker>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<nqRollMapMarker>.Remove(nqRollMapMarker item)
        {
            // The handler is detached even when the marker is absent, in which case List.Remove
            // returns false.
            item.PropertyChanged -= new Action<bool>(item_PropertyChanged);
            _firePropertyChanged();
            return Markers.Remove(item);
        }

        IEnumerator<nqRollMapMarker> IEnumerable<nqRollMapMarker>.GetEnumerator()
        {
            return ((IEnumerable<nqRollMapMarker>)Markers).GetEnumerator();
        }

        public int Count
        {
            get
            {
                return Markers.Count;
            }
        }

        /// <summary>
        /// A public Add together with IEnumerable lets C# collection initialisers fill this
        /// collection.
        /// </summary>
        public void Add(nqRollMapMarker item)
        {
            Markers.Add(item);
            item.PropertyChanged += new Action<bool>(item_PropertyChanged);
            _firePropertyChanged();
        }

        public nqRollMapMarker this[int index]
        {
            get
            {
                return Markers[index];
            }
            set
            {
                // Old handler off, new handler detached then attached, then replaced: storing the
                // same marker at its own index leaves it with exactly one handler.
                Markers[index].PropertyChanged -= new Action<bool>(item_PropertyChanged);
                value.PropertyChanged -= new Action<bool>(item_PropertyChanged);
                value.PropertyChanged += new Action<bool>(item_PropertyChanged);
                Markers[index] = value;
                _firePropertyChanged();
            }
        }
    }

}
