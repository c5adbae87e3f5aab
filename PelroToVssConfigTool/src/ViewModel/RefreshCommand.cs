/*
 * Binds the cluster set's refresh to a command: CanExecute reads RefreshEnabled, it is
 * re-evaluated only when that property changes, and execution awaits the view model's
 * RefreshAsync.
 */
using System.Threading.Tasks;
using PelroTo.Vss.Common.Exceptions;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class RefreshCommand : AsyncCommandBase<ClusterSetViewModel>
    {
        public RefreshCommand(ClusterSetViewModel viewModel) : base(viewModel) { }
        
        public override bool CanExecute(object parameter)
        {
            return ViewModel.RefreshEnabled;
        }

        protected override bool PropertyChangeTriggersCanExecuteChanged(string propertyName)
        {
            return "RefreshEnabled".Equals(propertyName);
        }
        
        public override async Task ExecuteAsync(object parameter)
        {
            await ViewModel.RefreshAsync();
        }
    }
}
