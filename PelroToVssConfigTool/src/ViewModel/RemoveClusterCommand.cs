/*
 * Binds cluster removal to a command: CanExecute reads RemoveEnabled, it is re-evaluated only when
 * that property changes, and execution awaits the view model's RemoveClusterAsync.
 */
using System.Threading.Tasks;
using PelroTo.Vss.Common.Exceptions;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class RemoveClusterCommand : AsyncCommandBase<ClusterSetViewModel>
    {
        public RemoveClusterCommand(ClusterSetViewModel viewModel) : base(viewModel) { }
        
        public override bool CanExecute(object parameter)
        {
            return ViewModel.RemoveEnabled;
        }

        protected override bool PropertyChangeTriggersCanExecuteChanged(string propertyName)
        {
            return "RemoveEnabled".Equals(propertyName);
        }

        public override async Task ExecuteAsync(object parameter)
        {
            await ViewModel.RemoveClusterAsync();
        }
    }
}
