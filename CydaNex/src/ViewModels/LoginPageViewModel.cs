/*
 * Drives a login page that collects a server, a username and a password, validates each field, and
 * signs in through an IDataGate. The constructor loads stored credentials into three
 * ValidatableText fields, and their HasError changes rebuild a shared error set. That set feeds
 * both the Errors text and whether the Login and Cancel commands can run. Login first probes
 * candidate URLs built from the server text with a status request, then calls LoginAsync against
 * the first one that answers and saves whatever credentials come back. ShowDialog pushes the page
 * and awaits a completion source that login or cancel fills. The biometric callbacks fill in
 * stored credentials and reuse the same login path.
 */
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Pages;
using CydaNex.Resources;
using CydaNex.Services;
using LANLAVIO.Biometrics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CydaNex.ViewModels
{
    internal class LoginPageViewModel : Bases.BindableObjectBase, IDialogPage <UserCredentials>, IBiometricsCallbacks
    {
        private readonly IDataGate _dataGate;
        /// <summary>
        /// Identical messages collapse into one entry. ValidateUI clears and refills this set,
        /// while ProcessLogin and the offline branch of OnInvokeLogin add to it directly.
        /// </summary>
        private readonly HashSet<string> _errorCollection;
        /// <summary>
        /// Non-null only while ShowDialog is awaiting a result; IsUsingDialog reads this field.
        /// </summary>
        private TaskCompletionSource<UserCredentials> _dialogCompletion;
        /// <summary>
        /// Holds the last loaded or logged-in credentials. Cancel and a successful login hand this
        /// object to the dialog, and the biometric path compares its username.
        /// </summary>
        private UserCredentials _credentials;
        private ValidatableText _password;
        private ValidatableText _server;
        private ValidatableText _username;
        private bool _isBusy;
        private string _errors;
        private LoginPage _loginPage;

        private bool _isBiometricImageVisible;

        public bool IsBiometricImageVisible
        {
            get
            {
                return _isBiometricImageVisible;
            }
            private set
            {
                SetProperty(ref _isBiometricImageVisible, value);
            }
        }

        private bool _isBiometricButtonVisible;

        public bool IsBiometricButtonVisible
        {
            get
            {
                return _isBiometricButtonVisible;
            }
            private set
            {
                SetProperty(ref _isBiometricButtonVisible, value);
            }
        }

        private string _biometricButtonText;

        public string BiometricButtonText
        {
            get
            {
                return _biometricButtonText;
            }
            private set
            {
                SetProperty(ref _biometricButtonText, value);
            }
        }

        /// <summary>
        /// Holds the string returned by CheckAuthenticationEligibility; it appears in the iOS
        /// button text and in the biometric log lines.
        /// </summary>
        private string _biometryType;

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            private set
            {
                SetProperty(ref _isBusy, value);
            }
        }

        public ValidatableText Server
        {
            get
            {
                return _server;
            }
            private set
            {
                SetProperty(ref _server, value);
            }
        }

        public ValidatableText Username
        {
            get
            {
                return _username;
            }
            private set
            {
                SetProperty(ref _username, value);
            }
        }

        public ValidatableText Password
        {
            get
            {
                return _password;
            }
            private set
            {
                SetProperty(ref _password, value);
            }
        }

        /// <summary>
        /// Counts the set itself, not the Errors string. The Errors setter raises a change for this
        /// property because SetErrors updates both together.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return _errorCollection.Count > 0;
            }
        }

        public string Errors
        {
            get
            {
                return _errors;
            }
            private set
            {
                // HasErrors is announced only when SetProperty reports that the text actually
                // changed.
                if (SetProperty(ref _errors, value))
                {
                    OnPropertyChanged(nameof(HasErrors));
                }
            }
        }

        public ICommand LoginCommand { get; }
        public ICommand CancelCommand { get; }

        public LoginPageViewModel(IDataGate dataGate)
        {
            _dataGate = dataGate ?? throw new System.ArgumentNullException(nameof(dataGate));

            _errorCollection = new HashSet<string>(5);

            _credentials = new UserCredentials();
            _credentials.Load();

            // Server and username start from the stored credentials, while the password field gets
            // no starting text.
            Server = new ValidatableText(_credentials.Server, OnValidateServer);
            Username = new ValidatableText(_credentials.Username, OnValidateUsername);
            Password = new ValidatableText(OnValidatePassword);

            // Login can run only when the model is idle and no field reports an error. These
            // predicates are re-read only when UpdateCanExecute calls ChangeCanExecute.
            LoginCommand = new Command(OnInvokeLogin, () => { return !IsBusy && !Server.HasError && !Username.HasError && !Password.HasError; });
            CancelCommand = new Command(OnInvokeCancel, () => { return !IsBusy; });

            // Each field's HasError flip reaches ValidateUI through this handler, so the error
            // text and command states follow the fields.
            Server.PropertyChanged += ValidatableText_PropertyChanged;
            Username.PropertyChanged += ValidatableText_PropertyChanged;
            Password.PropertyChanged += ValidatableText_PropertyChanged;
        }

        /// <summary>
        /// Biometric options are considered only when a username was stored by an earlier login.
        /// </summary>
        internal void OnAppearing()
        {
            // Check bio creds
            if (!string.IsNullOrEmpty(_credentials.Username))
            {
                // User has logged in before

                var checkResult = CrossBiometrics.Current.CheckAuthenticationEligibility(out string title, out string reason);

                _biometryType = checkResult;

                // A null or empty eligibility result means biometric login is not offered.
                bool isEligible = !string.IsNullOrEmpty(checkResult);

                // Android shows the image and iOS shows the button, so at most one of them is
                // visible at a time.
                IsBiometricImageVisible = App.Instance.IsOnAndroid && isEligible;
                IsBiometricButtonVisible = App.Instance.IsOnIOS && isEligible;

                if (IsBiometricButtonVisible)
                {
                    BiometricButtonText = AppResources.LoginButtonLabelBiometric + " " + _biometryType;
                }

                // A non-empty title signals an eligibility problem, and only the reason is written
                // to the console.
                if (!string.IsNullOrEmpty(title))
                {
                    Console.WriteLine("Biometric login is not available - " + reason);
                }
            }
        }

        public bool IsUsingDialog
        {
            get { return _dialogCompletion != null; }
        }

        public void SetDialogCompletion(UserCredentials result)
        {
            _dialogCompletion?.TrySetResult(result);
        }

        /// <summary>
        /// The returned task finishes only after SetDialogCompletion runs. The finally block runs
        /// on success or exception: it clears the completion source first, so IsUsingDialog turns
        /// false, then pops the login page.
        /// </summary>
        public async Task<UserCredentials> ShowDialog(Page caller, bool useAnimation)
        {
            _dialogCompletion = new TaskCompletionSource<UserCredentials>();
            { // show the LoginPage
                _loginPage = new LoginPage(this);
                try
                {
                    await (caller.Navigation).PushAsync(_loginPage, useAnimation);
                    return await _dialogCompletion.Task;
                }
                finally
                {
                    _dialogCompletion = null;
                    await (_loginPage?.Navigation)?.PopAsync(useAnimation);
                    _loginPage = null;
                }
            }
        }

        /// <summary>
        /// Returns the stored credentials without showing any page when they report a login.
        /// Otherwise it refreshes the fields from them and shows the dialog with animation.
        /// </summary>
        public async Task<UserCredentials> GetCredentials(Page caller)
        {
            var currentCredentials = new UserCredentials();
            currentCredentials.Load();

            if (currentCredentials.IsLoggedIn)
                return currentCredentials;

            UpdateUIFromCredentials(currentCredentials);

            return await ShowDialog(caller, useAnimation: true);
        }

        /// <summary>
        /// Only HasError changes trigger a rebuild, so a text edit that leaves the error state
        /// unchanged does nothing here.
        /// </summary>
        private void ValidatableText_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(ValidatableText.HasError))
            {
                ValidateUI();
            }
        }

        /// <summary>
        /// The set is cleared first, so any error added by a login attempt disappears on the next
        /// rebuild.
        /// </summary>
        private void ValidateUI(bool forceValidation = false)
        {
            _errorCollection.Clear();

            // Normally we wouldn't force validation, bc the request actually initiates the validation and sets error messages
            //  However due to how we currently are handling server network connection (implicitly)
            //  We want to ensure validation for those fields so they propogate
            if (forceValidation)
            {
                Server.Validate();
                Username.Validate();
                Password.Validate();
            }

            AddErrorsFromValidatable(Server);
            AddErrorsFromValidatable(Username);
            AddErrorsFromValidatable(Password);

            UpdateCanExecute();
            SetErrors();
        }

        private void UpdateUIFromCredentials(UserCredentials credentials)
        {
            _credentials = credentials;
            Server.Text = _credentials.Server;
            Username.Text = _credentials.Username;
        }

        private void SetErrors()
        {

            // Joins the messages with newlines, so two empty fields give two lines; with no
            // messages Errors becomes null.
            Errors = _errorCollection.Count > 0 ? string.Join(Environment.NewLine, _errorCollection) : null;
        }

        private void UpdateCanExecute()
        {
            (LoginCommand as Command).ChangeCanExecute();
            (CancelCommand as Command).ChangeCanExecute();
        }

        private void AddErrorsFromValidatable(ValidatableText validatable)
        {
            // A field adds its message only when it is flagged and the message is not blank.
            if (validatable.HasError && !string.IsNullOrWhiteSpace(validatable.Error))
            {
                _errorCollection.Add(validatable.Error);
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only input all fail; the password and username validators
        /// below follow the same rule.
        /// </summary>
        private bool OnValidateServer(string input, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                error = AppResources.LoginPageServerRequired;
                return false;
            }

            return true;
        }

        private bool OnValidateUsername(string input, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                error = AppResources.LoginPageUsernameRequired;
                return false;
            }

            return true;
        }

        private bool OnValidatePassword(string input, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(input))
            {
                error = AppResources.LoginPagePasswordRequired;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates every field, checks connectivity, marks the model busy, runs ProcessLogin,
        /// saves the result, and then either completes the dialog or shows the errors.
        /// </summary>
        private async void OnInvokeLogin()
        {
            ValidateUI(forceValidation:true);

            // The command updates based on errors, but IsEnabled seems to work different than expected in Android
            // So we make an explicit check to ensure this method doesn't run with errors and the button accidentally enabled
            if (HasErrors)
            {
                return;
            }

            if (!LibraryNetwork.IsConnected())
            {
                string noConnection = AppResources.PleaseConn;
                // When the login page is shown, the offline notice appears as a dialog; otherwise
                // it is added to the error list.
                if (null != _loginPage)
                {
                    LibraryDialog.InfoDialogShow(_loginPage, AppResources.Connection, noConnection);
                }
                else
                {
                    _errorCollection.Add(noConnection);
                    SetErrors();
                }

                return;
            }

            // Busy disables both commands while the awaits run, and the flag is cleared at the end
            // of both outcomes.
            IsBusy = true;
            UpdateCanExecute();

            var result = await ProcessLogin();
            // The result is saved even when login fails, so the server URL, version and error code
            // of a failed attempt are stored too.
            result.Save();

            if (result.IsLoggedIn)
            {
                UpdateUIFromCredentials(result);
                if (IsUsingDialog)
                {
                    SetDialogCompletion(_credentials);
                }
            }
            else
            {
                // ProcessLogin assigns FullServerUrl only in its login-failure branch, so null
                // here means the status stage returned early.
                if (result.FullServerUrl == null)
                {
                    // The handler is detached so that setting HasError does not run ValidateUI,
                    // which would clear the collection and drop the server error just added.
                    Server.PropertyChanged -= ValidatableText_PropertyChanged;
                    Server.HasError = true;
                    Server.PropertyChanged += ValidatableText_PropertyChanged;
                }

                SetErrors();
            }

            IsBusy = false;
            UpdateCanExecute();
        }

        /// <summary>
        /// Cancel completes the dialog with the previously loaded credentials rather than with
        /// null.
        /// </summary>
        private void OnInvokeCancel()
        {
            if (IsUsingDialog)
            {
                SetDialogCompletion(_credentials);
            }
        }


        private async Task<UserCredentials> ProcessLogin()
        {
            var credentials = new UserCredentials() { Server = Server.Text } ;
            // Each candidate URL is written into _dataGate.BaseUrl, so the LoginAsync call below
            // uses the last URL tried, which is the one that answered.
            var enumerator = new DataGateUrlEnumerator(credentials.Server);

            string lastError = null;
            string serverVersion = null;
            // Each candidate URL is tried in turn until one answers the status request. An
            // exception is recorded as a general error and skips to the next candidate.
            foreach (var baseUrl in enumerator)
            {
                try
                {
                    _dataGate.BaseUrl = baseUrl;
                    DataGateResult<string> serverResult = await _dataGate.GetStatusAsync();
                    if (serverResult.WasSuccess)
                    {
                        serverVersion = serverResult.Result;
                        // Clears any error left by an earlier candidate that failed.
                        lastError = null;
                        break;
                    }
                    else
                    {
                        lastError = serverResult.ErrorMessage;
                        Debug.WriteLine($"(auto): potentialURL \"{_dataGate.BaseUrl}\" Error: {serverResult.ErrorMessage}");
                    }
                }
                catch
                {
                    lastError = AppResources.HttpErrorGeneralError;
                }
            }

            // The error is non-null only when the last status request failed or threw.
            if (lastError != null)
            {
                _errorCollection.Add(lastError);
                return credentials;
            }

            // If the enumerator yields no URLs, lastError stays null and login goes ahead with
            // whatever BaseUrl the gate already holds.
            DataGateResult<UserCredentials> userResult = await _dataGate.LoginAsync(Username.Text, Password.Text);
            if (userResult.WasSuccess)
            {
                credentials = userResult.Result;
                // OnLoggedIn receives the typed password.
                await credentials.OnLoggedIn(Password.Text);
            }
            else
            {
                credentials.FullServerUrl = _dataGate.BaseUrl;
                credentials.ServerVersion = serverVersion;
                credentials.LastErrorCode = userResult.ErrorCode;
                _errorCollection.Add(userResult.ErrorMessage);
            }

            return credentials;
        }

        /// <summary>
        /// A typed username that differs from the stored one stops the attempt before any biometric
        /// prompt appears.
        /// </summary>
        internal async Task AttemptBiometricLogin()
        {
            Console.WriteLine("AttemptBiometricLogin");

            // Quick sanity check - are we trying to log in with a different username? Don't allow this
            if (!string.IsNullOrEmpty(Username.Text) && !_credentials.Username.Equals(Username.Text))
            {
                // Usernames don't match - Don't allow login with a different user
                LibraryDialog.InfoDialogShow(_loginPage, AppResources.Error, AppResources.LoginBioAuthWrongUsername);
                return;
            }

            var biometrics = CrossBiometrics.Current;

            // On Android only
            bool isAndroid = App.Instance.IsOnAndroid;
            if (isAndroid)
            {
                // On Android a loading dialog is shown, and its cancel action stops authentication
                // and reports a failure through the same callback path.
                await LibraryDialog.LoadingShowAsync(CrossBiometrics.WaitDialogTitle, CrossBiometrics.WaitDialogMessage, AppResources.Cancel, () => {
                    biometrics.CancelAuthentication();
                    AuthenticationFailed("User cancelled fingerprint authentication.");
                });
            }

            // This model is passed as the callback target. A false result on Android dismisses the
            // loading dialog opened above.
            bool startResult = biometrics.StartAuthentication(this, CrossBiometrics.WaitDialogMessage);

            // This happens on Android only
            if (!startResult && isAndroid)
            {
                await LibraryDialog.LoadingDismissAsync();
            }
        }


        /// <summary>
        /// Reads the stored username and password from SecureStorage, then fills the fields and
        /// starts login on the main thread.
        /// </summary>
        public async void AuthenticationSuccessful()
        {
            Console.WriteLine("Bio auth success");

            string username = await SecureStorage.GetAsync(UserCredentials.USER_NAME_KEY);
            string password = await SecureStorage.GetAsync(UserCredentials.PASSWORD_KEY);

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Auto fill username and password, then invoke login
                Username.PropertyChanged -= ValidatableText_PropertyChanged;
                Username.Text = username;
                Username.PropertyChanged += ValidatableText_PropertyChanged;

                Password.PropertyChanged -= ValidatableText_PropertyChanged;
                Password.Text = password;
                Password.PropertyChanged += ValidatableText_PropertyChanged;

                // On Android only
                if (App.Instance.IsOnAndroid)
                {
                    await LibraryDialog.LoadingDismissAsync();
                }

                OnInvokeLogin();
            });
        }

        public async void AuthenticationFailed(string reason)
        {
            // The user is told only when a reason exists and authentication was not cancelled, so
            // the cancel action of the loading dialog normally shows no failure dialog.
            await BioAuthEnded("failed", reason, CrossBiometrics.AuthFailedTitle, reason != null && !CrossBiometrics.Current.IsCancelled());
        }

        public async void AuthenticationError(string errorMsg)
        {
            await BioAuthEnded("error", errorMsg, CrossBiometrics.AuthErrorTitle);
        }

        public async void AuthenticationHelp(string helpMsg)
        {
            await BioAuthEnded("help", helpMsg, CrossBiometrics.AuthFailedTitle);
        }

        /// <summary>
        /// Shared ending for the failed, error and help callbacks: it logs the event, dismisses the
        /// Android loading dialog, and shows a dialog when asked.
        /// </summary>
        private async Task BioAuthEnded(string eventType, string message, string dialogTitle, bool tellTheUser = true)
        {
            Console.WriteLine("Bio auth " + eventType + " (" + _biometryType + ") - " + message);

            // On Android only
            if (App.Instance.IsOnAndroid)
            {
                await LibraryDialog.LoadingDismissAsync();
            }

            if (tellTheUser)
            {
                LibraryDialog.InfoDialogShow(_loginPage, dialogTitle, message);
            }
        }
    }
}
