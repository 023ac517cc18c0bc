using System;

namespace driver_config_common.src.MVVM
{
    /// <summary>
    /// Runs an action on the thread that owns the user interface.
    /// </summary>
    public interface IDispatcher
    {
        void Dispatch(Action action);
    }
}
