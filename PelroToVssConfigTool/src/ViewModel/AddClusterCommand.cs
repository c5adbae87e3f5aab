/*
 * Command that adds a cluster by asking the set view model to create a new one; it is enabled only
 * while AddEnabled is true.
 */
namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class AddClusterCommand : CommandBase<ClusterSetViewModel>
    {
        public AddClusterCommand(ClusterSetViewModel viewModel) : base(viewModel)
        {
        }

        public override bool CanExecute(object parameter)
        {
            return ViewModel.AddEnabled;
        }

        public override void Execute(object parameter)
        {
            ViewModel.CreateNewCluster();
        }

        protected override bool PropertyChangeTriggersCanExecuteChanged(string propertyName)
        {
            // Only AddEnabled matters, because CanExecute reads nothing else.
            return "AddEnabled".Equals(propertyName);
        }
    }
}
