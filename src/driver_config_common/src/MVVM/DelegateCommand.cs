using System;
using System.ComponentModel;
using System.Windows.Input;

namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Runs its action on a background thread each time it is executed; the action marshals UI
    /// access itself.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action action;

        public DelegateCommand(Action action)
        {
            this.action = action;
        }

        public void Execute(object parameter)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => action();
            worker.RunWorkerAsync();
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
