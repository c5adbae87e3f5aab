/*
 * Base for commands whose work is asynchronous: subclasses implement ExecuteAsync, and the
 * ICommand Execute starts it without waiting for it to finish.
 */
using System.ComponentModel;
using System.Threading.Tasks;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public abstract class AsyncCommandBase<T> : CommandBase<T>, IAsyncCommand where T : INotifyPropertyChanged
    {
        /// <summary>
        /// Async void returns to the caller at the first await; an exception escaping ExecuteAsync
        /// is rethrown on the synchronization context.
        /// </summary>
        public override async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public abstract Task ExecuteAsync(object parameter);

        protected AsyncCommandBase(T viewModel) : base(viewModel)
        {
        }
    }
}
