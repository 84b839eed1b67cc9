/*
 * Adds to a Button a PressReleaseState dependency property holding Released or Pressed; registered
 * without metadata, it defaults to Released, the enum's zero value.
 */
using System.Windows;
using System.Windows.Controls;





namespace TubeWpfControls
{
    public class nqWPFPressReleaseButton : Button
    {
        #region Public interfaces 

        public enum State { Released = 0, Pressed }

        // Dependency Properties
        public static readonly DependencyProperty PressReleaseStateProperty = DependencyProperty.Register(
            "PressReleaseState", typeof(State), typeof(nqWPFPressReleaseButton));


        // Properties
        public State PressReleaseState
        {
            get => (State)GetValue(PressReleaseStateProperty);
            set => SetValue(PressReleaseStateProperty, value);
        }

        #endregion
    }
}
