/*
 * Holds the current job's operator, product name, roll number, machine serial number and
 * production flag. Each setter raises a change notification through the base class's
 * OnPropertyChanged, but only when it actually changes the value. Only SetProductionState can
 * change the production flag.
 */
using TubeContracts.Pattern;
using TubeSystem.Objects;
using TubeSystem.StateManager.Production;
using TubeSystem.Workflow.NetCounters;


namespace TubeSystem.Workflow
{
    public class JobInfo : NotifyPropertyChanged
    {
        #region Privates

        string _operator = string.Empty;
        string productName = string.Empty;
        int rollNumer = 0;
        string machineSerialNumber = string.Empty;
        bool isTubeScanInProduction = false;

        #endregion

        #region Constructor


        public JobInfo()
        {
        }

        #endregion

        #region Public Properties

        public string Operator
        {
            get
            {
                return _operator;
            }
            set
            {
                // Assigning the current value again raises no notification, and strings compare by
                // content.
                if (value != _operator)
                {
                    _operator = value;
                    // The name passed must match the property name exactly, so renaming a property
                    // means updating this literal; the same holds for the other setters.
                    OnPropertyChanged("Operator");
                }
            }
        }

        public string ProductName
        {
            get
            {
                return productName;
            }
            set
            {
                if (value != productName)
                {
                    productName = value;

                    OnPropertyChanged("ProductName");
                }
            }
        }

        public int RollNumber
        {
            get
            {
                return rollNumer;
            }
            set
            {
                if (value != rollNumer)
                {
                    rollNumer = value;
                    OnPropertyChanged("RollNumber");
                }
            }
        }

        public string MachineSerialNumber
        {
            get
            {
                return machineSerialNumber;
            }
            set
            {
                if (value != machineSerialNumber)
                {
                    machineSerialNumber = value;
                    OnPropertyChanged("MachineSerialNumber");
                }
            }
        }

        /// <summary>
        /// Setzt die Variable die anzeigt ob Tubessa in Produktion ist oder nicht.
        /// </summary>
        /// <seealso cref="IsTubeScanInProduction"/>
        /// <param name="id">Aktuller Produktions-Status Id.</param>
        public void SetProductionState(ProductionStateId id)
        {
            // Every state id other than InProduction sets the flag to false.
            IsTubeScanInProduction = (id == ProductionStateId.InProduction);
        }

        /// <summary>
        /// Eigenschaft, ob TubeScan aktuell im Produktions-Modus steht.
        /// </summary>
        /// <seealso cref="SetProductionState(ProductionStateId)"/>
        public bool IsTubeScanInProduction
        {
            get { return isTubeScanInProduction; }
            private set
            {
                // Guards the notification, so repeated calls with the same state id raise no
                // event.
                if (isTubeScanInProduction != value)
                {
                    isTubeScanInProduction = value;
                    OnPropertyChanged("IsTubeScanInProduction");
                }
            }
        }
        #endregion
    }

}
