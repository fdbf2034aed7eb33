/*
 * Adapts a synchronous or asynchronous delegate to ICommand, in plain and typed-parameter
 * versions. Execute awaits the async delegate when one was given and otherwise invokes the sync
 * one, catching any exception and logging it. CanExecute is always true, and the CanExecuteChanged
 * accessors are empty, so subscriptions are discarded and the event is never raised.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MineTec.Services.Logging;

namespace MineTec.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Func<Task> _executeAsync;
        private readonly Action _execute;

        /// <summary>
        /// Each constructor sets one delegate and leaves the other null. Execute checks the async
        /// one first.
        /// </summary>
        public RelayCommand(Func<Task> executeAsync)
        {
            _executeAsync = executeAsync;
        }

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// ICommand.Execute returns void, so this is async void. The caller regains control at the
        /// first await, and the catch below is the only place a failure is observed.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                if (_executeAsync != null)
                    await _executeAsync();
                else
                    _execute?.Invoke();
            }
            catch (Exception ex)
            {
                // This prevents unhandled async exceptions from propagating to WinUI; the log
                // panel shows them.
                LogService.LogInfo($"Command failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handlers added here are discarded, so bound controls never re-query CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Func<T, Task> _executeAsync;
        private readonly Action<T> _execute;

        public RelayCommand(Func<T, Task> executeAsync)
        {
            _executeAsync = executeAsync;
        }

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// Execute returns void, so the async delegate's outcome is observed only through the catch
        /// below.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                // The cast runs inside the try. A parameter of the wrong type, or null for a
                // value-type T, therefore throws and is logged rather than escaping.
                if (_executeAsync != null)
                    await _executeAsync((T)parameter);
                else
                    _execute?.Invoke((T)parameter);
            }
            catch (Exception ex)
            {
                // This prevents unhandled async exceptions from propagating to WinUI; the log
                // panel shows them.
                LogService.LogInfo($"Command failed: {ex.Message}");
            }
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }
    }
}
