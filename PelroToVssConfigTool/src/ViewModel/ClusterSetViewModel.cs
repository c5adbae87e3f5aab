/*
 * Keeps the list of cluster view models and the current selection, and derives from them the flags
 * that enable the add, remove and refresh commands. Loading fetches configurations from the
 * provider, wraps each in a ClusterViewModel and then refreshes every cluster. A new cluster
 * exists only as the selection until it is saved with an id through AddClusterConfigurationAsync,
 * which adds it to the list. Each cluster in the list is subscribed so CancelEnabled changes
 * re-evaluate RefreshEnabled, and the selection gets a second handler for the add and remove
 * flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Tracing;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public class ClusterSetViewModel : ViewModelBase<IClusterConfigurationProvider>
    {
        private ClusterViewModel _selectedCluster;

        public ClusterSetViewModel(IClusterConfigurationProvider model, IExceptionService exceptionService,
            IMessageService messageService) : base(model, exceptionService, messageService)
        {
            AddClusterCommand = new AddClusterCommand(this);
            RemoveClusterCommand = new RemoveClusterCommand(this);
            RefreshCommand = new RefreshCommand(this);
            Clusters = new ObservableCollection<ClusterViewModel>();
            Clusters.CollectionChanged += Clusters_CollectionChanged;
        }

        public ObservableCollection<ClusterViewModel> Clusters { get; }

        public ClusterViewModel SelectedCluster
        {
            get { return _selectedCluster; }
            set
            {
                // The old selection is unsubscribed first, so a replaced cluster keeps no handler
                // and a reselected one is never subscribed twice.
                if (_selectedCluster != null)
                    _selectedCluster.PropertyChanged -= SelectedClusterOnPropertyChanged;
                _selectedCluster = value;
                if (_selectedCluster != null)
                    _selectedCluster.PropertyChanged += SelectedClusterOnPropertyChanged;
                OnPropertyChanged(nameof(SelectedCluster));
                // These three flags all read SelectedCluster, so each must be re-raised whenever
                // the selection changes.
                OnPropertyChanged(nameof(AddEnabled));
                OnPropertyChanged(nameof(EditViewEnabled));
                OnPropertyChanged(nameof(RemoveEnabled));
            }
        }

        /// <summary>
        /// A new unsaved cluster has a null ClusterId, so while one is selected adding another is
        /// blocked; with nothing selected, or a saved cluster selected, Add is available.
        /// </summary>
        public bool AddEnabled => SelectedCluster == null || SelectedCluster.ClusterId != null;

        public bool EditViewEnabled => SelectedCluster != null;

        public bool RemoveEnabled => SelectedCluster != null && SelectedCluster.ClusterId != null &&
                                    !SelectedCluster.IsConnecting;

        /// <summary>
        /// Empty list gives false; with three clusters, one of which has CancelEnabled true,
        /// Refresh stays disabled until that one finishes.
        /// </summary>
        public bool RefreshEnabled => Clusters.Any() && !Clusters.Any(c => c.CancelEnabled);

        public ICommand AddClusterCommand { get; private set; }

        public ICommand RemoveClusterCommand { get; private set; }

        public ICommand RefreshCommand { get; private set; }

        public async Task LoadClustersAsync()
        {
            await ExceptionWrapperAsync(async () =>
            {
                var clusterConfigurations = await Model.GetClusterConfigurationsAsync();
                foreach (var clusterConfiguration in clusterConfigurations)
                {
                    var clusterViewModel = new ClusterViewModel(clusterConfiguration, this, ExceptionService, MessageService);
                    // Subscribed before being added, so a CancelEnabled change from this cluster
                    // reaches RefreshEnabled from the start.
                    clusterViewModel.PropertyChanged += ClusterViewModelOnPropertyChanged;
                    Clusters.Add(clusterViewModel);
                }
                // Runs after every loaded cluster is in the list, so all of them are updated in a
                // single pass.
                await RefreshAsync();
            });
        }

        public void CreateNewCluster()
        {
            ExceptionWrapper(() =>
            {
                var clusterName = GetResource<string>("ClusterNameNewCluster");
                var prefix = Environment.MachineName;
                var clusterViewModel = new ClusterViewModel(new ClusterConfiguration
                {
                    ClusterName = clusterName,
                    SnapshotPrefix = prefix,
                    ClonePrefix = prefix
                }, this, ExceptionService, MessageService);
                // The new cluster is only selected, not added to Clusters; it joins the list when
                // AddClusterConfigurationAsync is called with it after it has an id.
                SelectedCluster = clusterViewModel;
            });
        }

        public async Task RemoveClusterAsync()
        {
            await ExceptionWrapperAsync(async () =>
            {
                if (SelectedCluster == null)
                    return;

                // The id is taken before any change to the collection or selection, and it is used
                // for the provider removal that follows.
                var clusterId = SelectedCluster.ClusterId;
                SelectedCluster.PropertyChanged -= ClusterViewModelOnPropertyChanged;
                // Removing raises CollectionChanged, which re-raises RefreshEnabled.
                Clusters.Remove(SelectedCluster);
                await Model.RemoveClusterConfigurationAsync(clusterId);
                // Clearing the selection unsubscribes the removed cluster's selection handler and
                // re-raises the add, edit and remove flags.
                SelectedCluster = null;
            });
        }

        public async Task RefreshAsync()
        {
            await ExceptionWrapperAsync(async () =>
            {
                // ToArray starts every update before WhenAll waits; clusters in the middle of
                // connecting are skipped.
                await Task.WhenAll(
                    Clusters
                        .Where(c => !c.IsConnecting)
                        .Select(c => c.UpdateAsync(false))
                        .ToArray());
            });
        }

        public async Task AddClusterConfigurationAsync(ClusterViewModel clusterViewModel)
        {
            await ExceptionWrapperAsync(async () =>
            {
                if (clusterViewModel == null)
                    throw new ArgumentNullException(nameof(clusterViewModel));
                if (clusterViewModel.ClusterId == null)
                    throw new InvalidOperationException("The specified cluster view model does not have a valid cluster Id.");

                // The configuration is stored by the provider first; the list is changed only if
                // that call succeeds.
                await Model.AddClusterConfigurationAsync(clusterViewModel.Model);
                // Saving a cluster that is already listed, as after editing one, stores it again
                // but does not add a second entry with the same id.
                if (Clusters.Any(c => c.ClusterId.Equals(clusterViewModel.ClusterId)) == false)
                {
                    clusterViewModel.PropertyChanged += ClusterViewModelOnPropertyChanged;
                    Clusters.Add(clusterViewModel);
                }
            });
        }

        public async Task RemoveClusterConfigurationAsync(string clusterId)
        {
            await ExceptionWrapperAsync(async () =>
            {
                // A null, empty or whitespace id is ignored rather than passed to the provider.
                if (!String.IsNullOrWhiteSpace(clusterId))
                    await Model.RemoveClusterConfigurationAsync(clusterId);
            });
        }

        private void SelectedClusterOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals(nameof(ClusterViewModel.IsConnecting)))
                OnPropertyChanged(nameof(RemoveEnabled));
            // When a new cluster receives its id on save, Add becomes available again and Remove
            // can be enabled.
            if (propertyChangedEventArgs.PropertyName.Equals(nameof(ClusterViewModel.ClusterId)))
            {
                OnPropertyChanged(nameof(AddEnabled));
                OnPropertyChanged(nameof(RemoveEnabled));
            }
        }

        private void ClusterViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only CancelEnabled feeds RefreshEnabled, so other property changes on a cluster are
            // ignored here.
            if (propertyChangedEventArgs.PropertyName.Equals(nameof(ClusterViewModel.CancelEnabled)))
                OnPropertyChanged(nameof(RefreshEnabled));
        }

        private void Clusters_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(RefreshEnabled));
        }
    }
}
