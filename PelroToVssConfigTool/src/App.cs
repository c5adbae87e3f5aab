/*
 * Starts the configuration tool as a single-instance WPF program and supplies the WPF helpers its
 * views use. Main builds the application name from assembly attributes and hands control to the
 * Visual Basic single-instance base, which creates and runs the WPF application in the first
 * process; a later launch is routed back to that process, which brings its main window forward.
 * The rest are binding converters, attached properties that mirror a PasswordBox's SecureString
 * into a bindable value, and message and exception services that read their captions from the main
 * window's resources.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Windows;
using Microsoft.VisualBasic.ApplicationServices;
using System.Windows.Data;
using System.Globalization;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Tracing;
using PelroTo.Vss.ConfigTool.ViewModel;
using Application = System.Windows.Application;

namespace PelroTo.Vss.ConfigTool
{
    public class SingleInstanceApplication : Application
    {
        /// <summary>
        /// Showing the window here, rather than through a StartupUri, keeps the main window's
        /// creation under code control in this process.
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // Launch main window.
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        /// <summary>
        /// Called from the single-instance manager when a second launch is detected; MainWindow
        /// here is the Application property, set when the first window was shown.
        /// </summary>
        public void Activate()
        {
            // Reactivate application's main window.
            MainWindow.Activate();
        }
    }

    public class SingleInstanceManager : WindowsFormsApplicationBase
    {
        private SingleInstanceApplication _app;

        public SingleInstanceManager()
        {
            // With this set, the base class lets only the first process run OnStartup; later
            // launches trigger OnStartupNextInstance in that first process instead.
            IsSingleInstance = true;
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            _app = new SingleInstanceApplication();
            // Run blocks until the WPF application shuts down, so the next line is reached only at
            // exit.
            _app.Run();
            // Returning false tells the base class not to continue into its own Windows Forms run
            // loop once the WPF application has ended.
            return false;
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            base.OnStartupNextInstance(eventArgs);
            // _app is assigned in OnStartup before Run is called, so it exists once the first
            // instance is running.
            _app.Activate();
        }
    }

    public class EntryPoint
    {
        public static string ApplicationName { get; private set; }

        /// <summary>
        /// WPF requires the entry thread to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            // First throws InvalidOperationException if the assembly lacks the attribute, so both
            // the title and file version attributes must be present.
            var assemblyTitleAttribute = currentAssembly.GetCustomAttributes<AssemblyTitleAttribute>().First();
            var assemblyFileVersionAttribute = currentAssembly.GetCustomAttributes<AssemblyFileVersionAttribute>().First();
            ApplicationName = $"{assemblyTitleAttribute.Title} {assemblyFileVersionAttribute.Version}";

            var application = new SingleInstanceManager();
            application.Run(args);
        }
    }

    public class BooleanVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
                return (bool)value ? Visibility.Visible : Visibility.Hidden;
            throw new InvalidOperationException($"Invalid type to convert: {value.GetType().Name}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException("ConvertBack not supported.");
        }
    }

    public class ClusterStateBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Brushes come from the main window's resources, so FindResource throws if a key is
            // missing there.
            var mainWindow = Application.Current.MainWindow;
            if (value is ViewModel.StorageClusterState)
            {
                switch ((StorageClusterState) value)
                {
                    case StorageClusterState.Valid:
                        return (System.Windows.Media.SolidColorBrush)mainWindow.FindResource("ValidStateBrush");
                    case StorageClusterState.Invalid:
                        return (System.Windows.Media.SolidColorBrush)mainWindow.FindResource("ErrorStateBrush");
                    // Any state other than Valid and Invalid falls through to the unknown brush.
                    default:
                        return (System.Windows.Media.SolidColorBrush)mainWindow.FindResource("UnknownStateBrush");
                }
            }
            throw new InvalidOperationException($"Invalid type to convert: {value.GetType().Name}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// PasswordBox.SecurePassword is not a dependency property, so it cannot be bound directly;
    /// BoundSecurePassword serves as the bindable copy, and BindSecurePassword switches the event
    /// wiring on or off.
    /// </summary>
    public static class PasswordBoxTools
    {
        public static readonly DependencyProperty BoundSecurePassword = DependencyProperty.RegisterAttached(
            "BoundSecurePassword",
            typeof(SecureString),
            typeof(PasswordBoxTools),
            new PropertyMetadata(
                null,
                OnBoundSecurePasswordChanged));

        public static readonly DependencyProperty BindSecurePassword = DependencyProperty.RegisterAttached(
            "BindSecurePassword",
            typeof(bool),
            typeof(PasswordBoxTools),
            new PropertyMetadata(
                false,
                OnBindSecurePasswordChanged));

        /// <summary>
        /// Flag raised while the box itself writes BoundSecurePassword, so the change callback can
        /// tell its own writes from outside ones.
        /// </summary>
        private static readonly DependencyProperty UpdatingSecurePassword = DependencyProperty.RegisterAttached(
            "UpdatingSecurePassword",
            typeof(bool),
            typeof(PasswordBoxTools),
            new PropertyMetadata(false));

        public static SecureString GetBoundSecurePassword(DependencyObject obj)
        {
            // Both accessors go through SecureString.Copy, so callers and the stored value never
            // share one instance.
            return ((SecureString) obj.GetValue(BoundSecurePassword))?.Copy();
        }

        public static void SetBoundSecurePassword(DependencyObject obj, SecureString value)
        {
            obj.SetValue(BoundSecurePassword, value?.Copy());
        }

        public static bool GetBindSecurePassword(DependencyObject obj)
        {
            return (bool)obj.GetValue(BindSecurePassword);
        }

        public static void SetBindSecurePassword(DependencyObject obj, bool value)
        {
            obj.SetValue(BindSecurePassword, value);
        }

        private static bool GetUpdatingSecurePassword(DependencyObject obj)
        {
            return (bool)obj.GetValue(UpdatingSecurePassword);
        }

        private static void SetUpdatingSecurePassword(DependencyObject obj, bool value)
        {
            obj.SetValue(UpdatingSecurePassword, value);
        }

        private static void OnBoundSecurePasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as System.Windows.Controls.PasswordBox;
            if (box == null)
                return;

            if (!GetBindSecurePassword(d))
                return;

            // The handler is detached while clearing, so the PasswordChanged raised by Clear does
            // not push an empty password back into the bound value; finally reattaches it even if
            // Clear throws.
            box.PasswordChanged -= PasswordChangedHandler;
            try
            {
                // An outside change of the bound value only clears the box; it never writes the
                // new secret into it. A change made by PasswordChangedHandler leaves the box as
                // typed.
                if (!GetUpdatingSecurePassword(d))
                    box.Clear();
            }
            finally
            {
                box.PasswordChanged += PasswordChangedHandler;
            }
        }

        private static void OnBindSecurePasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as System.Windows.Controls.PasswordBox;
            if (box == null)
                return;

            var wasBound = (bool)e.OldValue;
            var needToBind = (bool)e.NewValue;

            // Unsubscribing on the old true and subscribing on the new true keeps exactly one
            // handler attached when the flag goes false to true to false.
            if (wasBound)
                box.PasswordChanged -= PasswordChangedHandler;
            if (needToBind)
                box.PasswordChanged += PasswordChangedHandler;
        }

        private static void PasswordChangedHandler(object sender, RoutedEventArgs e)
        {
            var box = sender as System.Windows.Controls.PasswordBox;
            if (box == null)
                return;
            // Setting the flag around the write makes OnBoundSecurePasswordChanged skip its Clear
            // for this update.
            SetUpdatingSecurePassword(box, true);
            SetBoundSecurePassword(box, box.SecurePassword);
            SetUpdatingSecurePassword(box, false);
        }
    }

    public class WPFExceptionService : IExceptionService
    {
        public void LogUnhandledExceptionAndTerminate(Exception ex)
        {
            TraceWriter.TraceUnexpectedException("An unhandled exception occurred", ex);
            // Ends the WPF application with exit code -1 after the exception is traced.
            Application.Current.Shutdown(-1);
        }
    }

    public class WPFMessageService : IMessageService
    {
        public void DisplayWarningMessage(string message)
        {
            System.Windows.MessageBox.Show(message, GetResource<string>("WarningCaption"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void DisplayErrorMessage(string message)
        {
            System.Windows.MessageBox.Show(message, GetResource<string>("ErrorCaption"),
                MessageBoxButton.OK, MessageBoxImage.Stop);
        }

        private TU GetResource<TU>(string resourceKey)
        {
            if (String.IsNullOrWhiteSpace(resourceKey)) throw new ArgumentNullException(nameof(resourceKey));
            // The cast throws InvalidCastException if the resource stored under the key is not of
            // type TU.
            return (TU)Application.Current.MainWindow.FindResource(resourceKey);
        }
    }
}
