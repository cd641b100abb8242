using System;
using System.Globalization;
using System.Net.Http;
using System.Xml;

using CydaNex.Models;
using CydaNex.Resources;
using CydaNex.Services;

using Plugin.Geolocator.Abstractions;

using SkiaSharp;

using Xamarin.Forms;

namespace CydaNex
{
    public class Utility
    {
        /// <summary>
        /// Shared UTC epoch for every seconds-since-1970 conversion here. It is a mutable static
        /// field, so assigning to it shifts all conversions.
        /// </summary>
        public static DateTime UnixTimeOffset = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Returns the time now in seconds past Jan 1 1970. Allows comparison with sensor timestamps. 
        /// There is a Y2038 bug for signed past Jan 19 2038, extended to Feb 7 2106 for unsigned.
        /// </summary>
        /// <returns></returns>
        public static int GetDateTimeNowUnix()
        {
            // Local wall-clock time is subtracted from a UTC epoch, so the result carries the
            // device's UTC offset; the cast to int overflows past 2038.
            return (int)(DateTime.Now - UnixTimeOffset).TotalSeconds;
        }

        /// <summary>
        /// Returns an HttpClient created by the platform's HTTP client factory.
        /// </summary>
        /// <returns></returns>
        public static HttpClient GetHttpClient()
        {
            return DependencyService.Get<IHttpClientFactory>().CreateClient();
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to a 16 bit integer.
        /// </summary>
        /// <param name="data">Byte array to return.</param>
        /// <param name="addr">Address to begin the ranged subset.</param>
        /// <param name="len">Length to include.</param>
        /// <returns></returns>
        public static short Bytes2ValInt16(byte[] data, int addr, int len)
        {

            // Bytes are little-endian: data[addr] is the least significant. Example: {0x34, 0x12}
            // with addr 0, len 2 gives 0x1234 = 4660.
            short result = 0;

            // Work from the top downwards
            addr += len - 1;

            for (; len > 0; len--)
            {
                // The multiply and add run unchecked, so len above 2 wraps the short silently, and
                // a top byte of 0x80 or more gives a negative value.
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to an unsigned 16 bit integer.
        /// </summary>
        /// <param name="data">Byte array to return.</param>
        /// <param name="addr">Address to begin the ranged subset.</param>
        /// <param name="len">Length to include.</param>
        /// <returns></returns>
        public static ushort Bytes2ValInt16U(byte[] data, int addr, int len)
        {

            ushort result = 0;

            // Work from the top downwards
            addr += len - 1;

            for (; len > 0; len--)
            {
                // With len up to 2 this spans 0 to 65535; longer ranges keep only the low 16 bits.
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to a 32 bit integer.
        /// </summary>
        /// <param name="data">Byte array to return.</param>
        /// <param name="addr">Address to begin the ranged subset.</param>
        /// <param name="len">Length to include.</param>
        /// <returns></returns>
        public static int Bytes2Val(byte[] data, int addr, int len)
        {

            int result = 0;

            // Work from the top downwards
            addr += len - 1;

            for (; len > 0; len--)
            {
                // A top byte of 0x80 or more with len 4 wraps into a negative int. Example:
                // {0xFF,0xFF,0xFF,0xFF} reads as -1.
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to a 32 bit integer.
        /// </summary>
        /// <param name="data">Byte array to return.</param>
        /// <param name="addr">Address to begin the ranged subset.</param>
        /// <param name="len">Length to include.</param>
        /// <returns></returns>
        public static int Bytes2ValUA(byte[] data, uint addr, int len)
        {

            // Same little-endian read as Bytes2Val, but with an unsigned start address. addr-- on
            // a uint at address 0 wraps instead of going negative.
            int result = 0;

            // Work from the top downwards
            addr += (uint)(len - 1);

            for (; len > 0; len--)
            {
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to an unsigned 32 bit integer.
        /// </summary>
        /// <param name="data">Byte array to return.</param>
        /// <param name="addr">Address to begin the ranged subset.</param>
        /// <param name="len">Length to include.</param>
        /// <returns></returns>
        public static uint Bytes2ValU(byte[] data, int addr, int len)
        {

            uint result = 0;

            // Work from the top downwards
            addr += len - 1;

            for (; len > 0; len--)
            {
                // Four bytes fill the uint exactly. {0xFF,0xFF,0xFF,0xFF} reads as 4294967295.
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Converts a ranged subset of a byte array to an unsigned 48 bit integer represented as a long.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="addr"></param>
        /// <param name="len"></param>
        public static long Bytes2ValLong(byte[] data, int addr, int len)
        {

            // Bytes are read as unsigned, so with len 6 the result is a non-negative 48-bit value
            // up to 2^48 - 1.
            long result = 0;

            // Work from the top downwards
            addr += len - 1;

            for (; len > 0; len--)
            {
                result *= 256;
                result += data[addr--];
            }

            return result;
        }

        /// <summary>
        /// Writes a 32 bit integer to a byte array starting from an address, extending the ranged subset.
        /// </summary>
        /// <param name="val">Integer to write.</param>
        /// <param name="data">Byte array to write to.</param>
        /// <param name="addr">Address to write from.</param>
        /// <param name="len">Length to extend the ranged subset.</param>
        public static void Val2Bytes(int val, byte[] data, int addr, int len)
        {

            // Writes little-endian, the inverse of the Bytes2Val family. Example: 0x1234 with len
            // 2 stores {0x34, 0x12}. Bytes beyond len are dropped.
            for (; len > 0; len--)
            {
                data[addr++] = (byte)val;
                // An arithmetic shift, so a negative value fills the extra bytes with 0xFF when
                // len is larger than its width.
                val >>= 8;
            }
        }

        /// <summary>
        /// Writes an unsigned 32 bit integer to a byte array starting from an address, extending the ranged subset.
        /// </summary>
        /// <param name="val">Integer to write.</param>
        /// <param name="data">Byte array to write to.</param>
        /// <param name="addr">Address to write from.</param>
        /// <param name="len">Length to extend the ranged subset.</param>
        public static void Val2BytesU(uint val, byte[] data, int addr, int len)
        {

            for (; len > 0; len--)
            {
                data[addr++] = (byte)val;
                val >>= 8;
            }
        }

        /// <summary>
        /// Writes a 16 bit integer to a byte array starting from an address, extending the ranged subset.
        /// </summary>
        /// <param name="val">Integer to write.</param>
        /// <param name="data">Byte array to write to.</param>
        /// <param name="addr">Address to write from.</param>
        /// <param name="len">Length to extend the ranged subset.</param>
        public static void Val2BytesInt16(short val, byte[] data, int addr, int len)
        {

            for (; len > 0; len--)
            {
                data[addr++] = (byte)val;
                // short is promoted to int for the shift, and sign extension carries into any
                // bytes past the second.
                val >>= 8;
            }
        }

        /// <summary>
        /// Writes an unsigned 16 bit integer to a byte array starting from an address, extending the ranged subset.
        /// </summary>
        /// <param name="val">Integer to write.</param>
        /// <param name="data">Byte array to write to.</param>
        /// <param name="addr">Address to write from.</param>
        /// <param name="len">Length to extend the ranged subset.</param>
        public static void Val2BytesInt16U(ushort val, byte[] data, int addr, int len)
        {

            for (; len > 0; len--)
            {
                data[addr++] = (byte)val;
                val >>= 8;
            }
        }
        /// <summary>
        /// Writes a 48 bit integer as a long to a byte array starting from an address, extending it.
        /// </summary>
        /// <param name="val"></param>
        /// <param name="data"></param>
        /// <param name="addr"></param>
        /// <param name="len"></param>
        public static void Val2BytesLong(long val, byte[] data, int addr, int len)
        {

            for (; len > 0; len--)
            {
                // The matching writer for Bytes2ValLong; len 6 stores 48 bits little-endian.
                data[addr++] = (byte)val;
                val >>= 8;
            }
        }

        /// <summary>
        /// Converts a string message to a writeable bitmap. Common across most Data Logger models.
        /// </summary>
        /// <param name="text">Message text to convert.</param>
        /// <returns></returns>
        public static SKBitmap StringToBitmap(string text)
        {

            using var iPaint = new SKPaint
            {
                Color = SKColors.Black,
                IsAntialias = true,
            };
            using var iFont = new SKFont { Embolden = true, Size = 48f };

            float size = iFont.MeasureText(text);
            // Scales the text so its width fits about 768 pixels, never larger than 48. Example:
            // text 1536 wide at 48 gives 24. Empty text measures 0 and divides by zero to
            // infinity, and Min then keeps 48.
            iFont.Size = Math.Min(768 * iFont.Size / size, 48f);

            SKRect drawRect = new SKRect();
            // Measured again at the new size, because the bounds shrink with the text size.
            iFont.MeasureText(text, out drawRect);

            double width = Math.Ceiling(drawRect.Width);
            double height = Math.Ceiling(drawRect.Height);

            // Gray8 opaque, one byte per pixel. Bounds round up to whole pixels; empty text gives
            // zero size.
            var iBitmap = new SKBitmap((int)width, (int)height, SKColorType.Gray8, SKAlphaType.Opaque);

            // The glyph bounds are offset from the baseline origin, so the bitmap centre minus the
            // bounds centre places the text in the middle.
            var x = ((float)width / 2f) - drawRect.MidX;
            var y = ((float)height / 2f) - drawRect.MidY;

            // The paint, font and canvas are disposed on return; the caller owns the bitmap.
            using var canvas = new SKCanvas(iBitmap);
            canvas.Clear(SKColors.White); // white background
            canvas.DrawText(text, x, y, iFont, iPaint);

            return iBitmap;
        }

        /// <summary>
        /// Converts a float to a universal decimal format using '.' instead of ','.
        /// </summary>
        /// <param name="numberObject">A float, double, or int to convert.</param>
        /// <exception cref="Exception">An exception if the argument is not a float, double, or int.</exception>
        public static double FloatToUniversalDouble(object numberObject)
        {
            // Only boxed double, float or int pass. long, decimal and null throw.
            if (!(numberObject is double || numberObject is float || numberObject is int))
                throw new Exception("FloatToUniversalDecimal needs to be a number of type double, float, or int");

            // en-GB forces '.' as the decimal separator whatever the device culture, so
            // coordinates keep their format in the URL.
            return Convert.ToDouble(numberObject, new CultureInfo("en-GB"));
        }

        /// <summary>
        /// Converts a float to a string using a universal decimal format using '.' instead of ','.
        /// </summary>
        /// <param name="numberObject">A float, double, or int to convert.</param>
        /// <exception cref="Exception">An exception if the argument is not a float, double, or int.</exception>
        public static string FloatToUniversalString(object numberObject)
        {
            return FloatToUniversalDouble(numberObject).ToString(new CultureInfo("en-GB"));
        }


        /// <summary>
        /// Returns the inner text for a first node in an xml document by tag.
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="elementTag"></param>
        /// <returns></returns>
        public static string GetInnerTextForTagString(ref XmlDocument xmlDoc, string elementTag)
        {
            if (xmlDoc == null || string.IsNullOrWhiteSpace(elementTag))
                return string.Empty;

            var xmlNodes = xmlDoc.GetElementsByTagName(elementTag);

            // Missing or whitespace-only text returns empty, not null.
            if (xmlNodes == null || xmlNodes.Count == 0 || xmlNodes.Item(0) == null || string.IsNullOrWhiteSpace(xmlNodes.Item(0).InnerText))
            {
                return string.Empty;
            }

            return xmlNodes.Item(0).InnerText;
        }


        /// <summary>
        /// Returns the long name for a specified address component.
        /// </summary>
        /// <param name="xmlDoc">XML acquired from Google's geocoding API.</param>
        /// <param name="type">Value of <address_component><type>.</param>
        /// <returns></returns>
        public static string GetAddressComponentForType(ref XmlDocument xmlDoc, string type)
        {
            if (xmlDoc == null || string.IsNullOrWhiteSpace(type))
                return string.Empty;

            var xmlNodes = xmlDoc.GetElementsByTagName("address_component");

            // Checks only the first component for text before scanning them all.
            if (xmlNodes == null || xmlNodes.Count == 0 || xmlNodes.Item(0) == null || string.IsNullOrWhiteSpace(xmlNodes.Item(0).InnerText))
            {
                return string.Empty;
            }

            foreach (XmlNode nodeElement in xmlNodes)
            {
                // Uses the first "type" child of each component only. A component without "type"
                // or "long_name" throws NullReferenceException.
                if (nodeElement["type"].InnerText == type)
                {
                    return nodeElement["long_name"].InnerText;
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the phone timestamp in seconds.
        /// </summary>
        public static uint GetPhoneLocalTimestamp()
        {
            // As with GetDateTimeNowUnix, local time is measured against the UTC epoch. The uint
            // cast lasts until 2106.
            return (uint)(DateTime.Now - DateTimeOffset.UnixEpoch.UtcDateTime).TotalSeconds;
        }

        /// <summary>
        /// Returns a string describing the error reported by Google in the presence of a valid XML response, or an empty string otherwise. 
        /// </summary>
        /// <param name="xml">Server response in raw XML.</param>
        static string CheckGoogleResponse(string xml)
        {
            // Every error string starts with "::". An empty string means OK.
            if (!LibraryNetwork.CheckXmlStringValidity(xml, "GeocodeResponse"))
                return "::" + AppResources.ServerResponseGoogleNoResponse;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            var xmlNodes = doc.GetElementsByTagName("status");

            if (xmlNodes == null || xmlNodes.Count == 0)
            {
                return "::" + AppResources.ServerResponseGoogleNoStatus;
            }

            var status = xmlNodes.Item(0).InnerText;

            if (string.IsNullOrWhiteSpace(status))
            {
                return "::" + AppResources.ServerResponseGoogleNoStatus;
            }

            switch (status)
            {
                case "OK":
                    return "";
                case "ZERO_RESULTS":
                    return "::" + AppResources.ServerResponseGoogleZeroResults;
                case "OVER_QUERY_LIMIT":
                    return "::" + AppResources.ServerResponseGoogleOverQueryLimit;
                case "REQUEST_DENIED":
                    return "::" + AppResources.ServerResponseGoogleRequestDenied;
                case "INVALID_REQUEST":
                    return "::" + AppResources.ServerResponseGoogleInvalidRequest;
                case "UNKNOWN_ERROR":
                // Unknown or new status values fall back to the generic error message.
                default:
                    return "::" + AppResources.ServerResponseGoogleUnknownError;
            }
        }

        /// <summary>
        /// Converts an XML string to an address.
        /// </summary>
        /// <param name="xml">Valid Google geocoding response XML.</param>
        static Address GetAddressFromXml(string xml)
        {
            Address address = new Address();

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            address.FeatureName = GetAddressComponentForType(ref doc, "street_number");
            address.Thoroughfare = GetAddressComponentForType(ref doc, "route");
            address.SubAdminArea = GetAddressComponentForType(ref doc, "administrative_area_level_2");
            address.AdminArea = GetAddressComponentForType(ref doc, "administrative_area_level_1");
            address.CountryName = GetAddressComponentForType(ref doc, "country");
            address.PostalCode = GetAddressComponentForType(ref doc, "postal_code");
            // Locality comes from postal_town, which some countries leave out, so
            // GenerateLocationAddress then returns empty.
            address.Locality = GetAddressComponentForType(ref doc, "postal_town");

            return address;
        }

        /// <summary>
        /// Returns a new address by performing a reverse geocoding HTTP request.
        /// Requires valid coordinates and an internet connection.  
        /// </summary>
        /// <param name="lat">Valid latitude.</param>
        /// <param name="lon">Valid longitude.</param>
        public static async System.Threading.Tasks.Task<Address> GetLocationAddress(double lat, double lon)
        {
            Position position = new Position() { Latitude = lat, Longitude = lon };
            var address = new Address();

            // Offline it returns an empty Address, not null.
            if (LibraryNetwork.IsConnected())
            {
                bool isFromGoogle = true;

                var url = Helpers.Settings.MapServicesUrl + "/maps/api/geocode/xml?";
                // Invariant decimal formatting keeps the comma as the only separator between lat
                // and lng.
                var headerPosition = "latlng=" + FloatToUniversalString(position.Latitude) + "," + FloatToUniversalString(position.Longitude);
                var headerKey = App.Instance.IsOnAndroid ? "&key=YOUR_ANDROID_GOOGLE_MAPS_API_KEY" : "&key=YOUR_IOS_GOOGLE_MAPS_API_KEY";

                try
                {
                    using (HttpClient httpClient = GetHttpClient())
                    {
                        // GetStringAsync throws on a non-success status. The catch below then
                        // returns the Address as it stands.
                        var response = await httpClient.GetStringAsync(url + headerPosition + headerKey);

                        if (string.IsNullOrWhiteSpace(response))
                            /// Technically an error...
                            return address;

                        var responseError = string.Empty;

                        if (isFromGoogle)
                        {
                            responseError = CheckGoogleResponse(response);
                        }

                        if (string.IsNullOrWhiteSpace(responseError))
                        {
                            /// Now we know the response from Google was valid, and either an error or address component.
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(response);

                            address = GetAddressFromXml(response);

                            return address;
                        }

                        /// Else fallback to regular geocoding service
                        response = await httpClient.GetStringAsync(url + headerPosition);

                        if (string.IsNullOrWhiteSpace(response))
                            return address;

                        /// If the response was from Google, we don't retest it. 
                        /// Otherwise, we do the same validation again.  
                        responseError = string.Empty;

                        if (isFromGoogle)
                        {
                            responseError = CheckGoogleResponse(response);
                        }

                        if (string.IsNullOrWhiteSpace(responseError))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(response);

                            address = GetAddressFromXml(response);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, and the caller gets whatever Address existed at that
                    // point.
                    Console.WriteLine(ex.Message);
                }
            }

            return address;
        }

        /// <summary>
        /// Generates a string representation of an address.
        /// </summary>
        /// <param name="address"></param>
        public static string GenerateLocationAddress(Address address)
        {
            string locationAddress = string.Empty;

            // Needs street, town, postcode and country. The house number is optional. Otherwise
            // the result is empty.
            if (address != null &&
                !string.IsNullOrEmpty(address.Thoroughfare) &&
                !string.IsNullOrEmpty(address.Locality) &&
                !string.IsNullOrEmpty(address.PostalCode) &&
                !string.IsNullOrEmpty(address.CountryName))
            {
                if (!string.IsNullOrEmpty(address.FeatureName))
                    locationAddress = address.FeatureName + " ";

                locationAddress = locationAddress + address.Thoroughfare + ", " + address.Locality + " " + address.PostalCode + ", " + address.CountryName;
            }

            return locationAddress;
        }

        /// <summary>
        /// Returns a localized timestamp given a unix timestamp in seconds, a format string, and an optional flag to convert to local time.
        /// </summary>
        /// <param name="seconds">Seconds past Jan 1 1970.</param>
        /// <param name="format">A valid DateTime.ToString format.</param>
        /// <param name="convertToLocalTime">Whether to convert to local time.</param>
        public static string UnixTimestampToString(uint seconds, string format, bool convertToLocalTime = false)
        {
            // A blank format returns null, not an empty string.
            if (string.IsNullOrWhiteSpace(format))
                return null;

            var time = UnixTimeOffset.AddSeconds(seconds);

            if (convertToLocalTime)
            {
                return time.ToLocalTime().ToString(format);
            }

            // Without conversion the UTC time is formatted directly.
            return time.ToString(format);
        }

        /// <summary>
        /// Returns a default name based on a timestamp and an address at the time.
        /// </summary>
        /// <param name="time">Unix time in seconds.</param>
        /// <param name="address">Address string.</param>
        internal static string GenerateDefaultSurveyName(uint time, string address)
        {
            UserCredentials userCredentials = new UserCredentials();
            userCredentials.Load();

            // With no saved username the name starts with the address.
            var usernamePrefix = string.IsNullOrEmpty(userCredentials.Username) ? string.Empty : userCredentials.Username + " ";

            var loggedTime = DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;
            // Example: user "a", address "X", 5 Mar 2024 14:30 local gives "a X 050324 14:30". The
            // short time follows the current culture.
            return string.Format("{0}{1} {2:ddMMyy} {3}", usernamePrefix, address, loggedTime, loggedTime.ToShortTimeString());
        }
    }
}
