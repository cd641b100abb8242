// Stand-in for the maker's LANLAVIO.Biometrics library (fingerprint / face login). This machine
// has no biometric sensor, so it reports biometrics as not available and never authenticates.
namespace LANLAVIO.Biometrics
{
    public interface IBiometricsCallbacks
    {
        void AuthenticationSuccessful();

        void AuthenticationFailed(string reason);

        void AuthenticationError(string errorMsg);

        void AuthenticationHelp(string helpMsg);
    }

    public interface IBiometrics
    {
        /// <summary>
        /// Returns the biometry type name ("Fingerprint", ...) when a login is possible; null when
        /// not, with a title and reason saying why.
        /// </summary>
        string CheckAuthenticationEligibility(out string title, out string reason);

        /// <summary>Starts listening to the sensor; false when it cannot start.</summary>
        bool StartAuthentication(IBiometricsCallbacks callbacks, string message);

        void CancelAuthentication();

        bool IsCancelled();
    }

    public static class CrossBiometrics
    {
        private static readonly IBiometrics NoSensor = new NoSensorBiometrics();

        public static IBiometrics Current => NoSensor;

        public static string WaitDialogTitle { get; set; } = "Biometric login";

        public static string WaitDialogMessage { get; set; } = "Touch the sensor to log in";

        public static string AuthFailedTitle { get; set; } = "Authentication failed";

        public static string AuthErrorTitle { get; set; } = "Authentication error";
    }

    internal class NoSensorBiometrics : IBiometrics
    {
        private bool _cancelled;

        public string CheckAuthenticationEligibility(out string title, out string reason)
        {
            title = "Biometrics not available";
            reason = "This device has no biometric sensor.";
            return null;
        }

        public bool StartAuthentication(IBiometricsCallbacks callbacks, string message)
        {
            // Nothing to listen to: the session does not start and no callback follows.
            _cancelled = false;
            return false;
        }

        public void CancelAuthentication()
        {
            _cancelled = true;
        }

        public bool IsCancelled()
        {
            return _cancelled;
        }
    }
}
