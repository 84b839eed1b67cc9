using System;
using System.Windows.Input;

namespace TubeWpfControls.Commands
{
    /// <summary>
    /// A command over an action and the function that tells whether it may run. Buttons bound to
    /// it ask again whenever WPF suggests a requery (CommandManager.InvalidateRequerySuggested).
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public ActionCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
