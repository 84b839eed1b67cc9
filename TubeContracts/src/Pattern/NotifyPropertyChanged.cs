/*
 * Base class that raises INotifyPropertyChanged events for derived classes. They can pass either
 * ready-made event args or a property name. Nothing is raised while no handler is subscribed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace TubeContracts.Pattern
{
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
