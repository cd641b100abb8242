/*
 * Collects the localized report captions from AppResources into public fields, each read once when
 * an instance is constructed. An instance therefore carries the captions as resolved at that
 * moment, as one object that can be passed around together.
 */
using System;
using Newtonsoft.Json;
using CydaNex.Resources;
using OxyPlot;
using OxyPlot.Series;

namespace CydaNex
{
    /// <summary>
    /// Every field is a caption string; names like Latitude, DateTime and FileName refer to the
    /// caption text, not to measurement values.
    /// </summary>
    public class PDFStrings
    {
        public string RepTitle  = CydaNex.Resources.AppResources.RepTitle;
        public string RepSiteName = CydaNex.Resources.AppResources.RepSiteName;
        public string RepAddress = CydaNex.Resources.AppResources.RepAddress;
        public string RepDate = CydaNex.Resources.AppResources.RepDate;
        public string RepTime = CydaNex.Resources.AppResources.RepTime;
        public string RepDevice = CydaNex.Resources.AppResources.RepDevice;
        public string RepOperator = CydaNex.Resources.AppResources.RepOperator;
        public string Comments = CydaNex.Resources.AppResources.Comments;
        public string RepPage = CydaNex.Resources.AppResources.RepPage;
        public string RepMeas = CydaNex.Resources.AppResources.RepMeas;
        public string Level = CydaNex.Resources.AppResources.Level;
        public string DateTime = CydaNex.Resources.AppResources.DateTime;
        public string AddressStr = CydaNex.Resources.AppResources.AddressStr;
        public string Latitude = CydaNex.Resources.AppResources.Latitude;
        public string Longitude = CydaNex.Resources.AppResources.Longitude;
        public string FileName = CydaNex.Resources.AppResources.FileName;
    }
}
