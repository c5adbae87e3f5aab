/*
 * Command that cancels an edit or a pending connection on a single cluster view model, enabled
 * through that model's CancelEnabled flag.
 */
using System.Threading.Tasks;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class CancelEditCommand : AsyncCommandBase<ClusterViewModel>
    {
        public CancelEditCommand(ClusterViewModel viewModel) : base(viewModel)
        {
        }

        public override bool CanExecute(object parameter)
        {
            return ViewModel.CancelEnabled;
        }

        public override async Task ExecuteAsync(object parameter)
        {
            await ViewModel.CancelEditOrConnect();
        }

        protected override bool PropertyChangeTriggersCanExecuteChanged(string propertyName)
        {
            // Only CancelEnabled matters, because CanExecute reads nothing else.
            return "CancelEnabled".Equals(propertyName);
        }
    }
}
