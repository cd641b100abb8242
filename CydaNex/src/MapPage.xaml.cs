/*
 * Shows each measurement that has coordinates as a pin on a hybrid map and lets the user choose a
 * new position for one focus measurement by panning the map under a fixed centre marker. The
 * constructor wires the map events and builds two toolbar items, then queues RedrawMap, which
 * rebuilds the pins, centres the map and picks the toolbar for the current mode. While
 * selectionMode is on, OnMapChange reports the visible centre through OnPositionSelected.
 * SetNewPosition then writes that centre into the focus measurement, looks up its address and
 * sends it to the device, leaves selection mode and redraws. The selectionMode flag is shared by
 * every handler and also stops pin taps from being handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CydaNex.Models;
using CydaNex.Resources;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using fivenine.UnifiedMaps;
using Position = fivenine.UnifiedMaps.Position;

namespace CydaNex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        private readonly MapContent content = new MapContent();
        private readonly ToolbarItem toolbarSet;
        private readonly ToolbarItem toolbarMod;
        private readonly MapPin centerPin;
        /// <summary>
        /// True while the user is choosing a position: pin taps are ignored, map moves are
        /// reported, and the toolbar shows only the Set item.
        /// </summary>
        private bool selectionMode;
        /// <summary>
        /// The measurement whose position is edited; RedrawMap treats a latitude and longitude of
        /// exactly 0,0 as not yet set.
        /// </summary>
        private readonly AudioMeasurement focusPoint;

        private readonly Color pinColor = Color.FromRgb(77, 164, 249);
        private readonly Color selectedPinColor = Color.FromRgb(128, 239, 122);
        /// <summary>
        /// Called with latitude and longitude on every map move during selection mode, and once
        /// more when the position is confirmed.
        /// </summary>
        public Action<double, double> OnPositionSelected { get; set; }
        private Position CurrentPosition { get; set; }
        /// <summary>
        /// Built once in the constructor so the same delegate instance is passed each time
        /// OnAppearing registers it.
        /// </summary>
        private readonly EventHandler disconnectHandler;
    
        public MapPage(AudioMeasurement measurement)
        {
            InitializeComponent();
            map.VisibleRegionChanged += this.OnMapChange;
            map.SelectionChanged += Map_SelectionChanged;
            map.AutoFitAllAnnotations = false;
            // Keeps the current pin selected when the user touches empty map.
            map.ShouldDeselectOnMapTouch = false;
            map.IsShowingUser = true;
            if (App.Instance.IsOnAndroid)
                map.ShouldDisplayNativeControls = true;

            centerPin = new MapPin
            {
                Title = "",
                Snippet = ""
            };

            map.MapType = MapType.Hybrid;
            map.BindingContext = content;

            toolbarSet = new ToolbarItem
            {
                Text = AppResources.MapSet,
                Command = new Command(SetNewPosition),
                Order = ToolbarItemOrder.Primary
            };

            toolbarMod = new ToolbarItem
            {
                Text = AppResources.MapMod,
                Command = new Command(EnterSelMode),
                Order = ToolbarItemOrder.Primary
            };

            // Starts with only Set; RedrawMap replaces it once the mode is known.
            ToolbarItems.Add(toolbarSet);
            disconnectHandler += OnDisconnect;
            focusPoint = measurement;
            // Queued rather than called, so RedrawMap runs on the UI thread after construction
            // finishes, and its awaits do not block the constructor.
            Device.BeginInvokeOnMainThread(RedrawMap);
        }

        private void Map_SelectionChanged(object sender, MapEventArgs<IMapAnnotation> args)
        {
            // Skips deselection, taps made in selection mode, and any annotation whose exact type
            // is not MapPin.
            if (args.Value == null || selectionMode || args.Value.GetType() != typeof(MapPin))
                return;
            var pin = (MapPin) args.Value;
            map.MoveToRegion(new MapRegion(pin.Location, 0.0018, 0.0018), true);
            foreach (AudioMeasurement measure in PelsaDex.measurements)
            {
                Position pos = new Position(measure.Latitude, measure.Longitude);
                // A measurement is selected only when both its Min_m text and its exact
                // coordinates equal the pin's, and every other measurement is cleared. Two
                // measurements with the same Min_m at the same spot would both become selected.
                measure.Selected = pin.Title == measure.Min_m.ToString() && pos == pin.Location;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Registered on each appearance so that a device disconnect routes to
            // App.OnDeviceDisconnected while this page is shown.
            ExternalDevice.SetDisconnectionHandlers(disconnectHandler);
        }

        /// <summary>
        /// Converts between the map library's Position and the Geolocator Position used by Diag.
        /// </summary>
        private Plugin.Geolocator.Abstractions.Position MapToGeo(Position pos)
        {
            return new Plugin.Geolocator.Abstractions.Position(pos.Latitude, pos.Longitude);
        }
    
        private Position GeoToMap(Plugin.Geolocator.Abstractions.Position pos)
        {
            return new Position(pos.Latitude, pos.Longitude);
        }

        public void PlaceMeasurementPin(AudioMeasurement measurement)
        {
            Position position = new Position(measurement.Latitude, measurement.Longitude);
            // The title is Min_m as a string, which Map_SelectionChanged compares to match the pin
            // back to its measurement.
            MapPin newPin = new MapPin
            {
                Title = measurement.Min_m.ToString(),
                Snippet = measurement.LocationAddress,
                Location = position,
                Color = pinColor,
                SelectedColor = selectedPinColor
            };
            content.Pins.Add(newPin);
            if (measurement.Selected)
                Device.BeginInvokeOnMainThread(() =>
                {
                    foreach (var mapPin in content.Pins)
                    {
                        if (mapPin != newPin) continue;
                        map.SelectedItem = mapPin;
                        map.VisibleRegion = new MapRegion(mapPin.Location, 0.0018, 0.0018);
                    }
                });
        }

        private void EnterSelMode()
        {
            selectionMode = true;
            MapMarker.IsVisible = true;
            ToolbarItems.Clear();
            ToolbarItems.Add(toolbarSet);
        }

        private async void SetNewPosition()
        {
            var ok = false;
            // Falls back to CurrentPosition when the map has no visible region yet.
            var newPosition = CurrentPosition;
            LibraryDialog.LoadingDialogShow(AppResources.Location, AppResources.SetNewPos);
            if (map.VisibleRegion != null)
                newPosition = map.VisibleRegion.Center;
            OnPositionSelected?.Invoke(newPosition.Latitude, newPosition.Longitude);
            // Runs on a background thread; focusPoint is updated and its address resolved before
            // anything is sent to the device.
            await Task.Run( async () =>
            {
                focusPoint.Latitude = newPosition.Latitude;
                focusPoint.Longitude = newPosition.Longitude;
                focusPoint.Address = await Utility.GetLocationAddress(newPosition.Latitude, newPosition.Longitude);
                focusPoint.LocationAddress = Utility.GenerateLocationAddress(focusPoint.Address);
                if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                {
                    // send a few times to make sure we definitely get a response
                    for (int i = 5; i > 0; i--)
                    {
                        if (!PelsaDex.IsConnected) break;
                        // If every attempt fails or the link drops, ok stays false and the
                        // disconnect path below runs.
                        ok = await Diag.SetFork(true);
                        if (ok) break;
                    }
                }
                else ok = true;
                if (ok)
                {
                    // Index is narrowed to short for the send.
                    Diag.SendPosition(MapToGeo(newPosition), (short)focusPoint.Index);
                    if (PelsaDex.ConnectionType == ExternalDevice.DeviceType.BluetoothClassic)
                        ok = await Diag.SetFork(false);
                }
                if (!ok)
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        PelsaDex.IsConnected = false;
                        await DisplayAlert(AppResources.DeviceDisconnected, AppResources.CommInterrupted,
                            AppResources.OK);
                        await Navigation.PopToRootAsync();
                    });
                LibraryDialog.DismissLoadingDialog();
            });
            // Runs after the background task finishes, back on the calling context.
            selectionMode = false;
            MapMarker.IsVisible = false;
            RedrawMap();
        }

        private async void RedrawMap()
        {
            // 0,0 means no position has been found yet.
            CurrentPosition = new Position();
            map.SelectedItem = null;
            // Removes pins from a ToList snapshot, because removing items while enumerating the
            // ObservableCollection itself would throw.
            foreach (var pin in content.Pins.ToList()) content.Pins.Remove(pin);
            if (focusPoint.Latitude != 0 || focusPoint.Longitude != 0)
            {
                CurrentPosition = new Position(focusPoint.Latitude, focusPoint.Longitude);
            }
            else
            {
                // With no stored focus position, selection mode is forced so the user must pick
                // one.
                selectionMode = true;
                MapMarker.IsVisible = true;
            }

            foreach (var point in PelsaDex.measurements)
                if (point.Latitude != 0 || point.Longitude != 0)
                {
                    PlaceMeasurementPin(point);
                    // Only the first measurement with coordinates centres the map, and only when
                    // the focus had none. For example, with the focus at 0,0, a measurement A at
                    // 0,0 and a measurement B at 45.1,9.2, A is skipped and the map centres on B.
                    if (CurrentPosition.Latitude != 0 || CurrentPosition.Longitude != 0) continue;
                    CurrentPosition = new Position(point.Latitude, point.Longitude);
                    map.VisibleRegion = new MapRegion(CurrentPosition, 0.0018, 0.0018);
                }

            // Still no position, so the map centres on the first item of the tuple returned by
            // Diag.GetCurrentPosition.
            if (CurrentPosition.Latitude == 0 && CurrentPosition.Longitude == 0)
            {
                LibraryDialog.LoadingDialogSetText(AppResources.RetPos);
                var position = await Diag.GetCurrentPosition();
                var newPosition = GeoToMap(position.Item1);
                LibraryDialog.DismissLoadingDialog();
                CurrentPosition = new Position(newPosition.Latitude, newPosition.Longitude);
                map.VisibleRegion = new MapRegion(CurrentPosition, 0.0018, 0.0018);
            }

            // The toolbar is chosen from the final selectionMode, which the steps above may have
            // set.
            ToolbarItems.Clear();
            if (selectionMode)
                ToolbarItems.Add(toolbarSet);
            else
                ToolbarItems.Add(toolbarMod);
        }

        private void OnMapChange(object sender, EventArgs args)
        {
            try
            {
                // Outside selection mode, panning reports nothing.
                if (!selectionMode) return;
                var newPosition = CurrentPosition;
                if (map.VisibleRegion != null)
                    newPosition = map.VisibleRegion.Center;
                OnPositionSelected?.Invoke(newPosition.Latitude, newPosition.Longitude);
                // Any exception raised while reporting or moving the pin is swallowed, so a
                // failing map move cannot crash the event.
                centerPin.Location = newPosition;
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void OnDisconnect(object sender, EventArgs args)
        {
            App.OnDeviceDisconnected();
        }
    }

    /// <summary>
    /// Binding context for the map; Pins holds the measurement pins that RedrawMap clears and
    /// refills.
    /// </summary>
    public class MapContent
    {
        public ObservableCollection<MapPin> Pins { get; set; } = new ObservableCollection<MapPin>();
    }
}
