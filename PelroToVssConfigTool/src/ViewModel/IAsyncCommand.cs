/*
 * A command whose execution can also be awaited as a Task.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync(object parameter);
    }
}
