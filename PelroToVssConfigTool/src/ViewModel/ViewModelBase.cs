/*
 * Common base for view models: it holds the model and the two services, raises PropertyChanged,
 * looks up UI resources, and wraps actions so that exceptions are shown and handed to the
 * exception service. A ConfigurationException produces a warning with extra resource text
 * appended; any other exception shows its message as an error. The generic wrappers capture the
 * result in a closure and return default(U) if the wrapped code throws and the exception service
 * returns.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using PelroTo.Vss.Common;
using PelroTo.Vss.Common.Exceptions;


namespace PelroTo.Vss.ConfigTool.ViewModel
{
    /// <summary>
    /// A simple base for all viewmodels to implement.
    /// Updates bound properties on all contributing model State changes.
    /// </summary>
    /// <typeparam name="T">The type of the viewmodel's model</typeparam>
    public abstract class ViewModelBase<T> : INotifyPropertyChanged
    {   
        public T Model { get; protected set; }
        protected IMessageService MessageService { get; }
        protected IExceptionService ExceptionService { get; }
        
        public event PropertyChangedEventHandler PropertyChanged;

        protected ViewModelBase(T model, 
            IExceptionService exceptionService, 
            IMessageService messageService)
        {
            // All three arguments are required; a null throws ArgumentNullException naming the
            // argument.
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            if (exceptionService == null)
            {
                throw new ArgumentNullException("exceptionService");
            }
            if (messageService == null)
            {
                throw new ArgumentNullException("messageService");
            }

            Model = model;
            ExceptionService = exceptionService;
            MessageService = messageService;
        }
        
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected TU GetResource<TU>(string resourceKey)
        {
            if (string.IsNullOrWhiteSpace(resourceKey))
            {
                throw new ArgumentNullException("resourceKey");
            }

            // FindResource searches from the main window up to the application resources and
            // throws if the key is absent; the cast throws if the resource is not a TU. An open
            // main window is required.
            return (TU)Application.Current.MainWindow.FindResource(resourceKey);
        }

        protected async Task ExceptionWrapperAsync(Func<Task> asyncAction)
        {
            // This check sits outside the try, so a null argument is thrown to the caller instead
            // of going to the services.
            if (asyncAction == null)
            {
                throw new ArgumentNullException("asyncAction");
            }

            try
            {
                await asyncAction();
            }
            catch(ConfigurationException ex)
            {
                var message = $"{ex.Message}\n\n{GetResource<string>("InvalidConfigurationMessage")}";
                MessageService.DisplayWarningMessage(message);
                // The message is displayed before LogUnhandledExceptionAndTerminate is called.
                ExceptionService.LogUnhandledExceptionAndTerminate(ex);
            }
            catch (Exception ex)
            {
                MessageService.DisplayErrorMessage(ex.Message);
                ExceptionService.LogUnhandledExceptionAndTerminate(ex);
            }
        }

        /// <summary>
        /// Synchronous twin of ExceptionWrapperAsync, with the same two catch paths.
        /// </summary>
        protected void ExceptionWrapper(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            try
            {
                action();
            }
            catch (ConfigurationException ex)
            {
                var message = $"{ex.Message}\n\n{GetResource<string>("InvalidConfigurationMessage")}";
                MessageService.DisplayWarningMessage(message);
                ExceptionService.LogUnhandledExceptionAndTerminate(ex);
            }
            catch (Exception ex)
            {
                MessageService.DisplayErrorMessage(ex.Message);
                ExceptionService.LogUnhandledExceptionAndTerminate(ex);
            }
        }

        protected async Task<U> ExceptionWrapperAsync<U>(Func<Task<U>> asyncFunction)
        {
            // Starts at default, so if asyncFunction throws and the exception service returns, the
            // caller receives default(U), which is null for reference types.
            U result = default(U);

            await ExceptionWrapperAsync(async () =>
            {
                result = await asyncFunction();
            });

            return result;
        }

        protected U ExceptionWrapper<U>(Func<U> function)
        {
            U result = default(U);

            ExceptionWrapper(() =>
            {
                result = function();
            });

            return result;
        }
    }
}
