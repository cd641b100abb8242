// Stand-in for the UnifiedMap package (fivenine.UnifiedMaps) and its native map renderers: a plain
// Xamarin.Forms view that keeps the pins, selection and visible region but draws nothing. What a user's finger
// would do is done with SimulatePinTap and SimulatePan.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace fivenine.UnifiedMaps
{
    public class UnifiedMap : View
    {
        public static readonly BindableProperty PinsProperty =
            BindableProperty.Create(nameof(Pins), typeof(IEnumerable<MapPin>), typeof(UnifiedMap));

        public static readonly BindableProperty IsShowingUserProperty =
            BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(UnifiedMap), false);

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(UnifiedMap), null,
                propertyChanged: (map, oldValue, newValue) => ((UnifiedMap)map).SelectionChanged?.Invoke(map,
                    new MapEventArgs<IMapAnnotation>(newValue as IMapAnnotation)));

        public static readonly BindableProperty VisibleRegionProperty =
            BindableProperty.Create(nameof(VisibleRegion), typeof(MapRegion), typeof(UnifiedMap), null,
                propertyChanged: (map, oldValue, newValue) => ((UnifiedMap)map).VisibleRegionChanged?.Invoke(map, EventArgs.Empty));

        public event EventHandler<MapEventArgs<IMapAnnotation>> SelectionChanged;

        public event EventHandler VisibleRegionChanged;

        public IEnumerable<MapPin> Pins
        {
            get => (IEnumerable<MapPin>)GetValue(PinsProperty);
            set => SetValue(PinsProperty, value);
        }

        public bool IsShowingUser
        {
            get => (bool)GetValue(IsShowingUserProperty);
            set => SetValue(IsShowingUserProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public MapRegion VisibleRegion
        {
            get => (MapRegion)GetValue(VisibleRegionProperty);
            set => SetValue(VisibleRegionProperty, value);
        }

        /// <summary>
        /// These four settings are only stored and nothing in this stub reads them, so unlike the
        /// package's renderers they have no effect on the view.
        /// </summary>
        public bool AutoFitAllAnnotations { get; set; }

        public bool ShouldDeselectOnMapTouch { get; set; }

        public bool ShouldDisplayNativeControls { get; set; }

        public MapType MapType { get; set; }

        /// <summary>
        /// Moves the camera; with nothing to animate the region is shown at once.
        /// </summary>
        public void MoveToRegion(MapRegion region, bool animated = true)
        {
            VisibleRegion = region;
        }

        /// <summary>
        /// What the user's tap on a pin does: the pin becomes the selected item.
        /// </summary>
        public void SimulatePinTap(IMapAnnotation annotation)
        {
            SelectedItem = annotation;
        }

        /// <summary>
        /// What the user's drag of the map does: the visible region moves to the given centre, keeping its span.
        /// </summary>
        public void SimulatePan(Position center)
        {
            MapRegion current = VisibleRegion;
            VisibleRegion = current == null
                ? new MapRegion(center, 0.01, 0.01)
                : new MapRegion(center, current.LatitudeDegrees, current.LongitudeDegrees);
        }
    }

    public interface IMapAnnotation
    {
    }

    public class MapPin : IMapAnnotation
    {
        public string Title { get; set; }

        public string Snippet { get; set; }

        public Position Location { get; set; }

        public Color Color { get; set; }

        public Color SelectedColor { get; set; }
    }

    public class MapEventArgs<T> : EventArgs
    {
        public MapEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class MapRegion
    {
        public MapRegion(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }

        public double LatitudeDegrees { get; }

        public double LongitudeDegrees { get; }
    }

    /// <summary>
    /// Only Hybrid exists in this stub, but the package also offers street and satellite map types.
    /// </summary>
    public enum MapType
    {
        Hybrid
    }

    public readonly struct Position : IEquatable<Position>
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool Equals(Position other) => Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);

        public override bool Equals(object obj) => obj is Position other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);

        public static bool operator ==(Position left, Position right) => left.Equals(right);

        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }
}
