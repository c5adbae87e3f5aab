/*
 * When the window loads, it looks up the message and exception services in its resources, builds a
 * cluster configuration provider from clusterinfo.xml, sets a new ClusterSetViewModel as the data
 * context and loads the clusters into it. Any exception during that startup is shown to the user
 * and then logged, which shuts the application down.
 */
using System;
using System.Windows;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.ConfigTool.ViewModel;

namespace PelroTo.Vss.ConfigTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so every failure is caught
        /// here and sent to the services.
        /// </summary>
        private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            var messageService = (IMessageService)FindResource("MessageService");
            var exceptionService = (IExceptionService)FindResource("ExceptionService");
            try
            {
                await StartupAsync(messageService, exceptionService);
            }
            catch (Exception ex)
            {
                messageService.DisplayErrorMessage(ex.Message);
                exceptionService.LogUnhandledExceptionAndTerminate(ex);
            }
        }

        private async System.Threading.Tasks.Task StartupAsync(IMessageService messageService, IExceptionService exceptionService)
        {
            var model = ConfigUtils.GetV2ConfigurationProvider(true, "clusterinfo.xml", null);
            var viewModel = new ClusterSetViewModel(model, exceptionService, messageService);
            // The data context is set before loading, so bindings already observe the Clusters
            // collection as it fills.
            DataContext = viewModel;
            await viewModel.LoadClustersAsync();
        }
    }
}
