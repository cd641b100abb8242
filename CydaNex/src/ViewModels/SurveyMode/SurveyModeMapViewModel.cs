using System;
using System.Globalization;
using System.Threading.Tasks;
using CydaNex.Bases;
using Plugin.Geolocator.Abstractions;

namespace CydaNex.ViewModels.SurveyMode
{
    /// <summary>
    /// The unit asks the user to confirm the measurement's position: the address of the position
    /// chosen on the map is looked up, and position and address go to ConfirmLocationAction.
    /// </summary>
    public class SurveyModeMapViewModel : BindableObjectBase
    {
        private const string COORDINATE_FORMAT = "0.#####";

        public Func<Position, string, Task> ConfirmLocationAction { get; set; }

        /// <summary>
        /// The confirmed address is kept with its coordinates after a last comma, the form from
        /// which the progress page draws the address bitmap for the unit.
        /// </summary>
        internal async Task Confirm(Position position)
        {
            string coordinates = position.Latitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture) + " " + position.Longitude.ToString(COORDINATE_FORMAT, CultureInfo.InvariantCulture);
            string address = Utility.GenerateLocationAddress(await Utility.GetLocationAddress(position.Latitude, position.Longitude));
            address = string.IsNullOrEmpty(address) ? coordinates : address;
            SurveyModeHelper.Location = (position, address + "," + coordinates);
            if (ConfirmLocationAction != null)
            {
                await ConfirmLocationAction(position, address);
            }
        }
    }
}
