using System;
using System.Globalization;

namespace CydaNex.Properties
{
    /// <summary>
    /// The UTC time of the build, set on the assembly by the project file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class BuildDateAttribute : Attribute
    {
        public DateTime UtcBuildTime { get; }

        public BuildDateAttribute(string value)
        {
            UtcBuildTime = DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
    }
}
