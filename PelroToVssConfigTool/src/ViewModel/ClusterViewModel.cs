/*
 * Edits one storage cluster's connection settings and checks them by connecting to the cluster.
 * Property setters write into the model under one shared lock and raise change notifications. They
 * also revalidate the address and the prefixes, which drives HasErrors and the CancelEnabled and
 * SaveEnabled flags that the commands observe. UpdateAsync connects through ConnectAsync. On
 * success it replaces both the model and the _oldConfiguration snapshot using the cluster's
 * reported ID and name, then re-registers itself with the parent list. CancelEditOrConnect cancels
 * a running connection and, unless it finished anyway, restores the snapshot or deselects a new
 * cluster that has no ID.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using PelroTo.Vss.Common;
using PelroTo.Vss.Common.Configuration;
using PelroTo.Vss.Common.Encryption;
using PelroTo.Vss.Common.Exceptions;
using PelroTo.Vss.Common.Storage;

namespace PelroTo.Vss.ConfigTool.ViewModel
{
    public sealed class ClusterViewModel : ViewModelBase<ClusterConfiguration>, INotifyDataErrorInfo
    {
        #region class members
        
        /// <summary>
        /// Upper bound on prefix length; it is built into _prefixValidator and inserted into the
        /// validation error text.
        /// </summary>
        private const int MaxPrefixLength = 30;

        /// <summary>
        /// Guards the model, flags, state, error text, snapshot and connection fields. The C# lock
        /// is reentrant, so getters such as CancelEnabled can call other locked getters without
        /// blocking themselves.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Last saved or connected settings: CancelEnabled compares against them, and cancelling
        /// restores them.
        /// </summary>
        private ClusterConfiguration _oldConfiguration;

        private bool _isConnecting;
        private bool _isConnectCancelling;

        private StorageClusterState _state;
        private string _errorMessage;

        /// <summary>
        /// Assigned together with _connectionTask in ConnectAsync; CancelEditOrConnect cancels this
        /// source and then waits on that task.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task<StorageCluster> _connectionTask;

        /// <summary>
        /// Current validation error per validated property, null when valid; the dictionary also
        /// serves as its own lock.
        /// </summary>
        private readonly IDictionary<string, string> _propertyValidations;
        private readonly Regex _prefixValidator;

        #endregion class members
        
        #region properties

        public string ClusterName
        {
            get
            {
                return LockPrivateData(() => Model.ClusterName);
            }
        }

        public string ClusterId
        {
            get
            {
                return LockPrivateData(() => Model.ClusterId);
            }
        }

        public string MvipAddress
        {
            get
            {
                return LockPrivateData(() => Model.MvipAddress);
            }
            set
            {
                // Changing the address clears Username, whose setter in turn clears Password, so a
                // new address always starts with no credentials. Both nested setters run inside
                // this lock and raise their own notifications.
                LockPrivateData(() => 
                {
                    Model.MvipAddress = value;
                    Username = null;
                });

                OnPropertyChanged("MvipAddress");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }

        public string Username
        {
            get
            {
                return LockPrivateData(() => Model.Username);
            }
            set
            {
                LockPrivateData(() =>
                {
                    Model.Username = value;
                    Password = null;
                });

                OnPropertyChanged("Username");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }

        public SecureString Password
        {
            get
            {
                return LockPrivateData(() => Model.Password);
            }
            set
            {
                // Stores a copy, so later changes to or disposal of the caller's SecureString do
                // not reach the model; null stays null.
                this.LockPrivateData(() => Model.Password = value?.Copy());

                OnPropertyChanged("Password");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }

        public string SnapshotPrefix
        {
            get
            {
                return LockPrivateData(() => Model.SnapshotPrefix);
            }
            set
            {
                this.LockPrivateData(() => Model.SnapshotPrefix = value);

                OnPropertyChanged("SnapshotPrefix");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }

        public string ClonePrefix
        {
            get
            {
                return LockPrivateData(() => Model.ClonePrefix);
            }
            set
            {
                this.LockPrivateData(() => Model.ClonePrefix = value);

                OnPropertyChanged("ClonePrefix");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }
        
        public bool IsConnecting
        {
            get
            {
                return LockPrivateData(() => _isConnecting);
            }
            set
            {
                this.LockPrivateData(() => _isConnecting = value);

                OnPropertyChanged("IsConnecting");
                OnPropertyChanged("CancelEnabled");
                OnPropertyChanged("SaveEnabled");
            }
        }

        public bool IsConnectCancelling
        {
            get
            {
                return LockPrivateData(() => _isConnectCancelling);
            }
            set
            {
                this.LockPrivateData(() => _isConnectCancelling = value);

                OnPropertyChanged("IsConnectCancelling");
                OnPropertyChanged("CancelEnabled");
            }
        }
        
        public bool CancelEnabled
        {
            get
            {
                // True while a running connection can still be cancelled, for a new cluster with
                // no ID, or when any editable field differs from the snapshot. Example: changing
                // ClonePrefix from "clone" to "clone2" on a saved cluster makes it true, and
                // typing "clone" again makes it false.
                return LockPrivateData(() => (IsConnecting && !IsConnectCancelling) || 
                    (ClusterId == null || 
                        !(string.Equals(Model.MvipAddress, _oldConfiguration.MvipAddress) && 
                        string.Equals(Model.Username, _oldConfiguration.Username) && 
                        EncryptionUtilities.SecureEquals(Model.Password, _oldConfiguration.Password) && 
                        string.Equals(Model.SnapshotPrefix, _oldConfiguration.SnapshotPrefix) && 
                        string.Equals(Model.ClonePrefix, _oldConfiguration.ClonePrefix))));
            }
        }

        public bool SaveEnabled
        {
            get
            {
                // Saving needs something to cancel (a change or a new cluster), no running
                // connection, all four text fields non-blank, a password, and no validation
                // errors.
                return LockPrivateData(() => CancelEnabled && !IsConnecting && 
                    !string.IsNullOrWhiteSpace(MvipAddress) && 
                    !string.IsNullOrWhiteSpace(Username) && 
                    !string.IsNullOrWhiteSpace(SnapshotPrefix) && 
                    !string.IsNullOrWhiteSpace(ClonePrefix) && 
                    Password != null && 
                    !HasErrors);
            }
        }
        
        public StorageClusterState State
        {
            get
            {
                return LockPrivateData(() => _state);
            }
            set
            {
                this.LockPrivateData(() => _state = value);

                // StatusMessage is derived from State and ErrorMessage, so both setters also
                // announce it.
                OnPropertyChanged("State");
                OnPropertyChanged("StatusMessage");
            }
        }
        
        public string ErrorMessage
        {
            get
            {
                return LockPrivateData(() => _errorMessage);
            }
            set
            {
                this.LockPrivateData(() => _errorMessage = value);

                OnPropertyChanged("ErrorMessage");
                OnPropertyChanged("StatusMessage");
            }
        }

        public string StatusMessage
        {
            get
            {
                return LockPrivateData(() =>
                {
                    // Unknown is the state ConnectAsync sets while a connection runs, and it is
                    // also the enum's default; Invalid shows the error text captured on failure.
                    // Any other value throws.
                    switch (State)
                    {
                        case StorageClusterState.Valid:
                            return GetResource<string>("StatusMessageValid");
                        case StorageClusterState.Unknown:
                            return GetResource<string>("StatusMessageConnecting");
                        case StorageClusterState.Invalid:
                            return ErrorMessage;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                });
            }
        }

        public ClusterSetViewModel ParentViewModel { get; }

        public ICommand CancelEditCommand { get; private set; }
        public ICommand SaveClusterCommand { get; private set; }

        #endregion properties

        #region constructor

        public ClusterViewModel(ClusterConfiguration configuration, ClusterSetViewModel parentViewModel, 
            IExceptionService exceptionService, IMessageService messageService) :
            base(configuration, exceptionService, messageService)
        {
            if (parentViewModel == null)
            {
                throw new ArgumentNullException("parentViewModel");
            }

            ParentViewModel = parentViewModel;
            // The clone keeps the snapshot separate from the model that the setters modify.
            _oldConfiguration = configuration.Clone();
            
            CancelEditCommand = new CancelEditCommand(this);
            SaveClusterCommand = new SaveClusterCommand(this);

            // Keys are filled in up front because ValidateProperty reads them with the indexer,
            // which throws for a missing key; the null values mean HasErrors starts false.
            _propertyValidations = new Dictionary<string, string>();
            _propertyValidations["MvipAddress"] = null;
            _propertyValidations["SnapshotPrefix"] = null;
            _propertyValidations["ClonePrefix"] = null;

            // The doubled braces produce literal braces, so the pattern allows one to 30 letters,
            // digits or hyphens: "snap-01" passes, while an empty string, "snap_01" or a
            // 31-character prefix fails.
            _prefixValidator = new Regex($"^[0-9a-zA-Z-]{{1,{MaxPrefixLength}}}$");
        }

        #endregion constructor
        
        #region public methods

        /// <summary>
        /// Identity is the cluster ID alone, so two view models without an ID compare equal;
        /// GetHashCode agrees by giving 0 for a null ID.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ClusterViewModel))
            {
                return false;
            }

            var configViewModel = (ClusterViewModel)obj;
            return string.Equals(configViewModel.ClusterId, ClusterId);
        }

        public override int GetHashCode()
        {
            return ClusterId?.GetHashCode() ?? 0;
        }

        /// <summary>
        /// Reset properties to their previous state
        /// </summary>
        public async Task CancelEditOrConnect()
        {
            await ExceptionWrapperAsync(async () =>
            {
                bool revertSettings = true;

                // A running connection is cancelled first. ContinueWith waits for it without
                // rethrowing its fault or cancellation. If it still ran to completion, UpdateAsync
                // goes on to store the result, so nothing is reverted here.
                if (IsConnecting)
                {
                    IsConnectCancelling = true;
                    LockPrivateData(() => _cancellationTokenSource.Cancel());

                    await _connectionTask.ContinueWith((t) => 
                    {
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            revertSettings = false;
                        }
                    });
                }

                if (revertSettings)
                {
                    if (ClusterId == null)
                    {
                        //This model is not yet part of the list and resides in the new configuration text box
                        ParentViewModel.SelectedCluster = null;
                    }
                    else
                    {
                        // UpdateModel stores a clone, so the snapshot stays untouched for a later
                        // cancel.
                        UpdateModel(_oldConfiguration);
                    }
                }
            });
        }
        
        /// <summary>
        /// This asynchronous method validates the current state of the model and
        /// updates the ClusterId in the view, if connection succeeds.
        /// </summary>
        /// <param name="saveChanges">true if changes should be saved if connection succeeds, false otherwise</param>
        public async Task UpdateAsync(bool saveChanges)
        {
            await ExceptionWrapperAsync(async () =>
            {
                // ConnectAsync returns null on any failure, after setting State to Invalid and
                // filling ErrorMessage.
                var storageCluster = await ConnectAsync();

                if (storageCluster != null)
                {
                    // Combines the ID and name reported by the cluster with the settings currently
                    // being edited; the password copy keeps newConfig independent of the model.
                    var newConfig = new ClusterConfiguration
                    {
                        ClusterId = storageCluster.ClusterId,
                        ClusterName = storageCluster.ClusterName,
                        MvipAddress = MvipAddress,
                        Username = Username,
                        Password = Password?.Copy(),
                        SnapshotPrefix = SnapshotPrefix,
                        ClonePrefix = ClonePrefix
                    };

                    // A save is forced when the cluster reports a different ID or name. For a new
                    // cluster ClusterId is null, Equals(null) is false, and saveChanges becomes
                    // true even when the method was called with false.
                    saveChanges = saveChanges || !newConfig.ClusterId.Equals(ClusterId) || !newConfig.ClusterName.Equals(ClusterName);
                    string oldClusterId = null;

                    // The duplicate check and the replacement of snapshot and model happen under
                    // one lock. The check runs only when the reported ID differs from the
                    // snapshot's, so reconnecting a saved cluster does not find itself in the
                    // parent's list.
                    LockPrivateData(() =>
                    {
                        oldClusterId = _oldConfiguration.ClusterId;

                        if (!string.Equals(oldClusterId, newConfig.ClusterId))
                        {
                            if (ParentViewModel.Clusters.Any(c => string.Equals(c.ClusterId, newConfig.ClusterId)))
                            {
                                State = StorageClusterState.Invalid;
                                ErrorMessage = GetResource<string>("ErrorDuplicateCluster");
                                saveChanges = false;
                                // This only leaves the lambda. The model and snapshot stay
                                // unchanged, the duplicate error is shown, and saveChanges is
                                // false, so nothing is saved.
                                return;
                            }
                        }

                        // Make sure to set the password to copies to keep the configuration model's copy and the view model's copy independent
                        _oldConfiguration = newConfig.Clone();
                        UpdateModel(newConfig);
                    });

                    // Awaited outside the lock. oldClusterId holds the snapshot's ID from before
                    // this update, which is null for a cluster that was never saved.
                    if (saveChanges)
                    {
                        //Remove the cluster with the previous Id and add the new one in its place.
                        await ParentViewModel.RemoveClusterConfigurationAsync(oldClusterId);
                        await ParentViewModel.AddClusterConfigurationAsync(this);
                    }
                }
            });
        }

        #endregion public methods

        #region INotifyDataErrorInfo members & methods

        public bool HasErrors
        {
            get
            {
                lock (_propertyValidations)
                {
                    // True if any validated property currently holds an error message.
                    return _propertyValidations.Any(p => p.Value != null);
                }
            }
        }

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        private void OnErrorsChanged(string propertyName)
        {
            if (ErrorsChanged != null)
            {
                ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
            }
        }

        public IEnumerable GetErrors(string propertyName)
        {
            lock (_propertyValidations)
            {
                string errorMessage;
                // Unknown property names and valid properties both yield an empty sequence; a
                // property with an error yields a one-element array.
                if (_propertyValidations.TryGetValue(propertyName, out errorMessage))
                {
                    return errorMessage == null ? new string[] { } : new string[] { errorMessage };
                }

                return new string[] { };
            }
        }

        #endregion

        #region private & protected methods

        protected override void OnPropertyChanged(string propertyName)
        {
            // Validation runs before the notification, so handlers see current errors. Setters
            // raise their own name before SaveEnabled, so when SaveClusterCommand re-queries
            // SaveEnabled, HasErrors already reflects the new value.
            ValidateProperty(propertyName);
            base.OnPropertyChanged(propertyName);
        }
        
        /// <summary>
        /// Update the storage cluster state based on whether or not the connection is valid
        /// </summary>
        /// <returns>A task to track the async connect method</returns>
        private async Task<StorageCluster> ConnectAsync()
        {
            // IsConnecting disables saving and enables cancelling; Unknown makes StatusMessage
            // show the connecting text, and the old error is cleared.
            IsConnecting = true;
            State = StorageClusterState.Unknown;
            ErrorMessage = null;
            try
            {
                // The token source and the task are assigned together under the same lock that
                // CancelEditOrConnect takes before it cancels.
                LockPrivateData(() =>
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                    _connectionTask = StorageCluster.CreateAsync(Model, _cancellationTokenSource.Token);
                });

                var storageCluster = await _connectionTask;

                State = StorageClusterState.Valid;

                return storageCluster;
            }
            catch (Exception ex)
            {
                State = StorageClusterState.Invalid;
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on both success and failure, clearing both flags so CancelEnabled and
                // SaveEnabled are re-evaluated.
                IsConnectCancelling = false;
                IsConnecting = false;
            }

            return null;
        }
        
        private void UpdateModel(ClusterConfiguration newModel)
        {
            // Stores a clone, so the passed object (the snapshot or newConfig) stays independent
            // of later edits, then announces every property that depends on the model.
            LockPrivateData(() => Model = newModel.Clone());
            OnPropertyChanged("ClusterId");
            OnPropertyChanged("ClusterName");
            OnPropertyChanged("MvipAddress");
            OnPropertyChanged("Username");
            OnPropertyChanged("Password");
            OnPropertyChanged("SnapshotPrefix");
            OnPropertyChanged("ClonePrefix");
            OnPropertyChanged("CancelEnabled");
            OnPropertyChanged("SaveEnabled");
        }

        private void LockPrivateData(Action action)
        {
            lock (_lockObject)
            {
                action();
            }
        }

        private T LockPrivateData<T>(Func<T> function)
        {
            lock (_lockObject)
            {
                return function();
            }
        }

        private void ValidateProperty(string propertyName)
        {
            string errorMessage = null;

            // Only the address and the two prefixes are validated; any other name returns before
            // touching the error table or raising ErrorsChanged.
            switch (propertyName)
            {
                case "MvipAddress":
                    {
                        errorMessage = Uri.CheckHostName(Model.MvipAddress) == UriHostNameType.Unknown ? GetResource<string>("HostnameValidationError") : null;
                    }
                    break;
                case "SnapshotPrefix":
                    {
                        // The format inserts MaxPrefixLength, 30, into the error text.
                        errorMessage = _prefixValidator.IsMatch(Model.SnapshotPrefix) ? null
                            : string.Format(GetResource<string>("PrefixValidationError"), MaxPrefixLength);
                    }
                    break;
                case "ClonePrefix":
                    {
                        errorMessage = _prefixValidator.IsMatch(Model.ClonePrefix) ? null
                            : string.Format(GetResource<string>("PrefixValidationError"), MaxPrefixLength);
                    }
                    break;
                default:
                    return;
            }
            
            string prevError;
            lock (_propertyValidations)
            {
                prevError = _propertyValidations[propertyName];
                _propertyValidations[propertyName] = errorMessage;
            }

            //Not thread safe, so do it outside of the lock
            if (!string.Equals(prevError, errorMessage))
            {
                // ErrorsChanged fires only when the message changes, for example from null to an
                // error or back, and not when the same error repeats.
                OnErrorsChanged(propertyName);
            }
        }
        #endregion private & protected methods
    }
}
