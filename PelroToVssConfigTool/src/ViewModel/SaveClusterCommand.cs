/*
 * Command that connects and saves a cluster, enabled by SaveEnabled and re-evaluated only when
 * that property changes.
 */
using System;
using System.Threading.Tasks;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class SaveClusterCommand : AsyncCommandBase<ClusterViewModel>
    {
        public SaveClusterCommand(ClusterViewModel viewModel) : base(viewModel) { }
        
        public override bool CanExecute(object parameter)
        {
            return ViewModel.SaveEnabled;
        }

        protected override bool PropertyChangeTriggersCanExecuteChanged(string propertyName)
        {
            return "SaveEnabled".Equals(propertyName);
        }

        public override async Task ExecuteAsync(object parameter)
        {
            // Passing true makes a successful connection save even when the cluster's ID and name
            // are unchanged.
            await ViewModel.UpdateAsync(true);
        }
    }
}
