using System.Collections.Generic;
using CydaNex.Resources;

namespace CydaNex
{
    /// <summary>
    /// The rows of the device info page: name, firmware, unit clock and battery, in that order;
    /// the page fills in each value.
    /// </summary>
    public class PelsaDexInfoList
    {
        public class Item
        {
            public string category { get; set; }
            public string value { get; set; }
        }

        public List<Item> list { get; } = new List<Item>
        {
            new Item { category = AppResources.InfoName },
            new Item { category = AppResources.InfoFirmware },
            new Item { category = AppResources.InfoUnitTime },
            new Item { category = AppResources.InfoBattery },
        };
    }
}
