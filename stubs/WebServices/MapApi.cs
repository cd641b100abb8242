// Stand-in for the map web services that the app reaches through its map services setting, with
// the same paths and queries: reverse geocoding (/maps/api/geocode/xml?latlng=LAT,LON, answered in
// the geocoding XML form from the nearest entry of a small table of places, or ZERO_RESULTS when
// none is within MaxPlaceDistanceKm) and the static map
// (/maps/api/staticmap?center=&size=WxH&scale=&markers=..., a plain PNG with the markers drawn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace WebServices
{
    public class Place
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string StreetNumber { get; set; }

        public string Route { get; set; }

        public string PostalTown { get; set; }

        public string AdminArea2 { get; set; }

        public string AdminArea1 { get; set; }

        public string Country { get; set; }

        public string PostalCode { get; set; }
    }

    public static class MapApi
    {
        private const int Margin = 16;

        private const double MaxPlaceDistanceKm = 2;

        private static readonly Dictionary<string, uint> Colours = new Dictionary<string, uint>
        {
            ["black"] = 0x000000, ["brown"] = 0x8B4513, ["green"] = 0x00A000, ["purple"] = 0x800080,
            ["yellow"] = 0xFFD700, ["blue"] = 0x1E50DC, ["gray"] = 0x808080, ["orange"] = 0xFF8C00,
            ["red"] = 0xDC1E1E, ["white"] = 0xFFFFFF
        };

        public static void Map(WebApplication app, Place[] places)
        {
            // Only latlng is read here; other query parameters, such as the key that the public
            // geocoding service requires, are ignored, and the answer comes from the fixed place
            // table instead of real address data.
            app.MapGet("/maps/api/geocode/xml", (string latlng) => Results.Content(Geocode(places, latlng), "application/xml; charset=UTF-8"));

            app.MapGet("/maps/api/staticmap", (HttpContext context) =>
            {
                IQueryCollection query = context.Request.Query;
                // Only center, size, scale, zoom and markers are read; parameters such as maptype,
                // path, style and key are ignored, and the background is a plain grid, not map
                // tiles.
                byte[] png = StaticMap(query["center"], query["size"], query["scale"], query["zoom"], query["markers"].ToArray());
                return png == null ? Results.Text("Invalid request: size=WxH and a center or markers are needed", statusCode: 400) : Results.Bytes(png, "image/png");
            });
        }

        public static string Geocode(IReadOnlyList<Place> places, string latlng)
        {
            string status;
            var response = new XElement("GeocodeResponse");
            if (!TryParsePosition(latlng, out double lat, out double lon))
            {
                status = "INVALID_REQUEST";
            }
            else if (places.OrderBy(p => Distance(lat, lon, p.Latitude, p.Longitude)).FirstOrDefault() is not Place place
                || Distance(lat, lon, place.Latitude, place.Longitude) > MaxPlaceDistanceKm)
            {
                status = "ZERO_RESULTS";
            }
            else
            {
                status = "OK";
                var components = new (string Type, string Name)[]
                {
                    ("street_number", place.StreetNumber), ("route", place.Route), ("postal_town", place.PostalTown),
                    ("administrative_area_level_2", place.AdminArea2), ("administrative_area_level_1", place.AdminArea1),
                    ("country", place.Country), ("postal_code", place.PostalCode)
                }.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
                string formatted = string.Join(", ", new[] { $"{place.StreetNumber} {place.Route}".Trim(), $"{place.PostalTown} {place.PostalCode}".Trim(), place.Country }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

                response.Add(new XElement("result",
                    new XElement("type", "street_address"),
                    new XElement("formatted_address", formatted),
                    components.Select(c => new XElement("address_component",
                        new XElement("long_name", c.Name), new XElement("short_name", c.Name), new XElement("type", c.Type))),
                    new XElement("geometry",
                        new XElement("location",
                            new XElement("lat", place.Latitude.ToString(CultureInfo.InvariantCulture)),
                            new XElement("lng", place.Longitude.ToString(CultureInfo.InvariantCulture))),
                        new XElement("location_type", "ROOFTOP"))));
            }
            response.AddFirst(new XElement("status", status));
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + response;
        }

        /// <summary>
        /// A plain map image (WxH times scale) with the markers drawn at their Web Mercator places
        /// around the centre; without a zoom, the largest zoom that shows every marker.
        /// </summary>
        public static byte[] StaticMap(string center, string size, string scale, string zoom, string[] markers)
        {
            string[] wh = (size ?? "").Split('x');
            if (wh.Length != 2 || !int.TryParse(wh[0], out int width) || !int.TryParse(wh[1], out int height)
                || width < 1 || height < 1 || width > 2048 || height > 2048)
            {
                return null;
            }
            int factor = int.TryParse(scale, out int s) && s >= 1 && s <= 4 ? s : 1;

            var points = new List<(double Lat, double Lon, uint Colour)>();
            foreach (string marker in markers)
            {
                uint colour = Colours["red"];
                // Of the marker styles only color is honoured: size, label and icon parts are
                // skipped, markers given as addresses are dropped, and each marker is drawn as a
                // circle, not a pin.
                foreach (string part in marker.Split('|'))
                {
                    if (part.StartsWith("color:", StringComparison.OrdinalIgnoreCase))
                    {
                        string name = part.Substring(6).ToLowerInvariant();
                        colour = Colours.TryGetValue(name, out uint named) ? named
                            : name.StartsWith("0x") && uint.TryParse(name.Substring(2, Math.Min(6, name.Length - 2)), NumberStyles.HexNumber, null, out uint hex) ? hex : colour;
                    }
                    else if (TryParsePosition(part, out double lat, out double lon))
                    {
                        points.Add((lat, lon, colour));
                    }
                }
            }

            if (!TryParsePosition(center, out double centreLat, out double centreLon))
            {
                if (points.Count == 0)
                {
                    return null;
                }
                centreLat = (points.Min(p => p.Lat) + points.Max(p => p.Lat)) / 2;
                centreLon = (points.Min(p => p.Lon) + points.Max(p => p.Lon)) / 2;
            }

            if (!int.TryParse(zoom, out int z) || z < 0 || z > 21)
            {
                z = 21;
                while (z > 0 && points.Any(p => !Fits(Offset(p.Lat, p.Lon, centreLat, centreLon, z), width, height)))
                {
                    z--;
                }
            }

            int w = width * factor;
            int h = height * factor;
            var image = new PngImage(w, h, 0xE8EEE0);
            int step = 64 * factor;
            for (int x = step; x < w; x += step)
            {
                image.FillRect(x, 0, 1, h, 0xD0D8C8);
            }
            for (int y = step; y < h; y += step)
            {
                image.FillRect(0, y, w, 1, 0xD0D8C8);
            }
            foreach ((double lat, double lon, uint colour) in points)
            {
                (double dx, double dy) = Offset(lat, lon, centreLat, centreLon, z);
                int px = (int)Math.Round(w / 2.0 + dx * factor);
                int py = (int)Math.Round(h / 2.0 + dy * factor);
                image.FillCircle(px, py, 7 * factor, 0x202020);
                image.FillCircle(px, py, 6 * factor, colour);
            }
            return image.Encode();
        }

        private static bool Fits((double X, double Y) offset, int width, int height)
        {
            return Math.Abs(offset.X) <= width / 2.0 - Margin && Math.Abs(offset.Y) <= height / 2.0 - Margin;
        }

        /// <summary>Pixel offset of a position from the centre at a zoom level (Web Mercator, 256 px tiles).</summary>
        private static (double X, double Y) Offset(double lat, double lon, double centreLat, double centreLon, int zoom)
        {
            double worldSize = 256 * Math.Pow(2, zoom);
            return ((MercatorX(lon) - MercatorX(centreLon)) * worldSize, (MercatorY(lat) - MercatorY(centreLat)) * worldSize);
        }

        private static double MercatorX(double lon)
        {
            return (lon + 180) / 360;
        }

        private static double MercatorY(double lat)
        {
            double sin = Math.Sin(Math.Clamp(lat, -85.05, 85.05) * Math.PI / 180);
            return 0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI);
        }

        private static bool TryParsePosition(string text, out double lat, out double lon)
        {
            lat = lon = 0;
            string[] parts = (text ?? "").Split(',');
            return parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)
                && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180;
        }

        /// <summary>Great-circle distance in kilometres.</summary>
        private static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double toRad = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * toRad / 2), 2)
                + Math.Cos(lat1 * toRad) * Math.Cos(lat2 * toRad) * Math.Pow(Math.Sin((lon2 - lon1) * toRad / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Sqrt(a));
        }
    }
}
