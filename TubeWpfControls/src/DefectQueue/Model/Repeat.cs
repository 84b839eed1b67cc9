/*
 * Holds the state of one repeat for a bound WPF view: its position along the web, flags for
 * defect, selection, visibility and active signal, its distance to the target, and optional error
 * and signal queue entries. Most setters raise a change notice through the base class only when
 * the value really changes. IsActiveSignal raises one on every set, and the two entry properties
 * raise none. X is fixed at construction and can change only through UpdateCoordinates, which also
 * notifies.
 */
using TubeContracts.Pattern;
using TubeBase.SystemQueues;

namespace TubeWpfControls.DefectQueue.Model
{
    public sealed class Repeat : NotifyPropertyChanged
    {
        private double x;
        private long id;
        private int internalID;
        private bool isVisible = false;
        private bool isDefect = false;
        private bool isSelected = false;
        private double distance = 0;
        private bool isActiveSignal = false;

        private nqErrorEntry errorEntry;
        private nqSignalEntry signalEntry;

        /// <summary>
        /// The id argument fills InternalID, not ID, so ID stays zero until it is set.
        /// </summary>
        public Repeat(int id, double x)
        {
            this.internalID = id;
            this.x = x;
        }
        
        public bool IsDefect
        {
            get { return this.isDefect; }
            set
            {
                if (value != this.isDefect)
                {
                    this.isDefect = value;
                    base.OnPropertyChanged("IsDefect");
                }
            }
        }
        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                if (value != this.isSelected)
                {
                    this.isSelected = value;
                    base.OnPropertyChanged("IsSelected");
                }
            }
        }
        public long ID
        {
            get { return this.id; }
            set
            {
                if (value != this.id)
                {
                    this.id = value;
                    base.OnPropertyChanged("ID");
                }
            }
        }
        public int InternalID
        {
            get { return internalID; }
        }
        public double X
        {
            get { return this.x; }
        }
        /// <summary>
        /// Always zero; only X carries a position.
        /// </summary>
        public double Y
        {
            get { return 0; }
        }

        public bool IsVisible
        {
            get { return this.isVisible; }
            set
            {
                if (value != this.isVisible)
                {
                    this.isVisible = value;
                    base.OnPropertyChanged("IsVisible");
                }
            }
        }

        /// <summary>
        /// Notifies even when the value is unchanged, unlike the other flags.
        /// </summary>
        public bool IsActiveSignal
        {
            get { return isActiveSignal; }
            set 
            { 
                isActiveSignal = value;

                base.OnPropertyChanged("IsActiveSignal");
            }
        }

        public double DistanceToTarget
        {
            get { return distance; }
            set
            {
                if (value != this.distance)
                {
                    this.distance = value;
                    base.OnPropertyChanged("DistanceToTarget");
                }
            }
        }

        /// <summary>
        /// Setting this or SignalEntry raises no change notice, so bindings to them do not refresh
        /// on their own.
        /// </summary>
        public nqErrorEntry ErrorEntry
        {
            get { return errorEntry; }
            set { errorEntry = value; }
        }

        public nqSignalEntry SignalEntry
        {
            get { return signalEntry; }
            set { signalEntry = value; }
        }

        /// <summary>
        /// Because the class is sealed, only code in this assembly can call this.
        /// </summary>
        protected internal void UpdateCoordinates(double newXCoord)
        {
            x = newXCoord;

            base.OnPropertyChanged("X");
        }
    }
}
