using System;
using System.ComponentModel;
using System.Windows.Input;

namespace SolnoTia
{
    /// <summary>
    /// Runs its action on a background thread each time it is executed.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _action;

        public DelegateCommand(Action action)
        {
            _action = action;
        }

        public void Execute(object parameter)
        {
            // A new worker per call, so repeated clicks run the action concurrently; the action
            // must marshal UI access itself, for example through Util.Invoke.
            var w = new BackgroundWorker();
            w.DoWork += DoWork;
            w.RunWorkerCompleted += RunWorkerCompleted;
            w.RunWorkerAsync();
        }

        public void DoWork(object sender, DoWorkEventArgs e)
        {
            _action();
        }

        public void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception the action let out is shown in the status log, and the busy state it
            // may have left is cleared, so the buttons work again.
            if (e.Error != null)
            {
                AppModel.GetInstance().Status(e.Error.Message, "#ffff0000");
                AppModel.GetInstance().StatusReady();
            }
        }

        /// <summary>
        /// Always executable, and CanExecuteChanged never fires, so bound controls are never
        /// disabled.
        /// </summary>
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
