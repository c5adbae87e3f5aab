/*
 * Base for commands bound to a view model: the constructor subscribes to the view model's
 * PropertyChanged, and each subclass names the properties whose change re-raises
 * CanExecuteChanged, so bound controls ask CanExecute again.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    /// <summary>
    /// A simple abstract implementation of the ICommand interface.
    /// </summary>
    /// <typeparam name="T">The type of the ViewModel to observe</typeparam>
    public abstract class CommandBase<T> : ICommand where T : INotifyPropertyChanged
    {
        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        protected abstract bool PropertyChangeTriggersCanExecuteChanged(string propertyName);

        public event EventHandler CanExecuteChanged;
               
        protected virtual void OnCanExecuteChanged()
        {
            // Copying the handler to a local first means an unsubscribe between the null check and
            // the call cannot leave it null.
            var canExecuteChanged = CanExecuteChanged;
            if (canExecuteChanged != null)
            {
                canExecuteChanged(this, new EventArgs());
            }
        }

        protected CommandBase(T viewModel)
        {
            if (viewModel == null)
            {
                throw new ArgumentNullException("viewModel");
            }

            ViewModel = viewModel;
            // The view model's event now holds a reference to this command for as long as the
            // subscription exists.
            ViewModel.PropertyChanged += _viewModel_PropertyChanged;
        }
        
        protected T ViewModel { get; }
        
        private void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(PropertyChangeTriggersCanExecuteChanged(e.PropertyName))
            {
                OnCanExecuteChanged();
            }
        }
    }
}
