using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;
using CydaNex.Bases;
using CydaNex.Resources;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;

namespace CydaNex.ViewModels.SurveyMode
{
    /// <summary>
    /// The unit asks the user to confirm the measurement's position: the phone's position is
    /// offered, another one can be typed in, its address is looked up, and Confirm hands position
    /// and address to ConfirmLocationAction.
    /// </summary>
    public class SurveyModeMapViewModel : BindableObjectBase
    {
        private const string COORDINATE_FORMAT = "0.#####";

        private string _latitude;
        private string _longitude;
        private string _address;
        private bool _isBusy;
        private Position _position;

        public SurveyModeMapViewModel()
        {
            UsePhonePositionCommand = new Command(async () => await UsePhonePosition(), () => !IsBusy);
            LookUpCommand = new Command(async () => await LookUpAddress(), () => !IsBusy);
            ConfirmCommand = new Command(async () => await Confirm(), () => !IsBusy && _position != null);
        }

        public Func<Position, string, Task> ConfirmLocationAction { get; set; }

        public string Latitude
        {
            get => _latitude;
            set => SetProperty(ref _latitude, value);
        }

        public string Longitude
        {
            get => _longitude;
            set => SetProperty(ref _longitude, value);
        }

        /// <summary>
        /// Address of the looked-up position, or its coordinates when none was found.
        /// </summary>
        public string Address
        {
            get => _address;
            private set => SetProperty(ref _address, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    UpdateCanExecute();
                }
            }
        }

        public ICommand UsePhonePositionCommand { get; }
        public ICommand LookUpCommand { get; }
        public ICommand ConfirmCommand { get; }

        /// <summary>
        /// Offers the phone's position the first time the page shows.
        /// </summary>
        internal async Task OnAppearing()
        {
            if (_position == null && !IsBusy)
            {
                await UsePhonePosition();
            }
        }

        private async Task UsePhonePosition()
        {
            IsBusy = true;
            try
            {
                (Position position, string address) = await Diag.GetCurrentPosition();
                Latitude = position.Latitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture);
                Longitude = position.Longitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture);
                SetPosition(position, address);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Phone position not available: " + ex.Message);
                SetPosition(null, AppResources.NoLocAvailable);
            }
            IsBusy = false;
        }

        /// <summary>
        /// Reads the typed coordinates (decimal point) and looks up their address.
        /// </summary>
        private async Task LookUpAddress()
        {
            if (!TryParse(Latitude, 90, out double latitude) || !TryParse(Longitude, 180, out double longitude))
            {
                SetPosition(null, AppResources.SurveyModeMapInvalidPosition);
                return;
            }

            IsBusy = true;
            string address = Utility.GenerateLocationAddress(await Utility.GetLocationAddress(latitude, longitude));
            SetPosition(new Position(latitude, longitude), string.IsNullOrEmpty(address) ? FormatCoordinates(latitude, longitude) : address);
            IsBusy = false;
        }

        /// <summary>
        /// The confirmed address is kept with its coordinates after a last comma, the form from
        /// which the progress page draws the address bitmap for the unit.
        /// </summary>
        private async Task Confirm()
        {
            IsBusy = true;
            Position position = _position;
            string address = Address;
            SurveyModeHelper.Location = (position, address + "," + FormatCoordinates(position.Latitude, position.Longitude));
            if (ConfirmLocationAction != null)
            {
                await ConfirmLocationAction(position, address);
            }
            IsBusy = false;
        }

        private void SetPosition(Position position, string address)
        {
            _position = position;
            Address = address;
            UpdateCanExecute();
        }

        private void UpdateCanExecute()
        {
            ((Command)UsePhonePositionCommand).ChangeCanExecute();
            ((Command)LookUpCommand).ChangeCanExecute();
            ((Command)ConfirmCommand).ChangeCanExecute();
        }

        private static bool TryParse(string text, double limit, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && Math.Abs(value) <= limit;
        }

        private static string FormatCoordinates(double latitude, double longitude)
        {
            return latitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture) + " " + longitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture);
        }
    }
}
