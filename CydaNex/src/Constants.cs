namespace CydaNex
{
    /// <summary>
    /// Shared keys.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The Preferences key under which App.ValidatePermissionsAsync keeps the location-always
        /// permission state.
        /// </summary>
        public const string LOC_ALWAYS_PERMISSION = App.LOCATION_ALWAYS_KEY;
    }
}
