using System;
using System.Windows;

namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Dispatches to the thread of a WPF application and waits until the action has run.
    /// </summary>
    public class ApplicationDispatcher : IDispatcher
    {
        private readonly Application application;

        public ApplicationDispatcher(Application application)
        {
            this.application = application;
        }

        public void Dispatch(Action action)
        {
            application.Dispatcher.Invoke(action);
        }
    }
}
