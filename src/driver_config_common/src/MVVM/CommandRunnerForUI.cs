/*
 * An ICommand that is always enabled and never raises CanExecuteChanged, since add and remove do
 * nothing. Execute ignores its parameter and hands the action to the dispatcher instead of running
 * it directly.
 */
using System;
using System.Windows.Input;

namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Command that runs its action for the UI through the dispatcher.
    /// </summary>
    public class CommandRunnerForUI : ICommand
    {
        private readonly IDispatcher dispatcher;
        private readonly Action action;

        public CommandRunnerForUI(IDispatcher dispatcher, Action action)
        {
            this.dispatcher = dispatcher;
            this.action = action;
        }

        public void Execute(object parameter)
        {
            dispatcher.Dispatch(action);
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
