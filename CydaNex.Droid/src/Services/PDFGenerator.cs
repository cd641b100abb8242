/*
 * Builds a PDF report of the selected measurements in PelsaDex.measurements. A bar chart is
 * exported by OxyPlot to graph.pdf in the temp directory and rasterized into page images. A static
 * map is fetched when measurements have positions, and iTextSharp writes the header table, chart,
 * map and one entry per selected measurement. A second pass with PdfStamper adds page numbers and
 * the session name as a footer on a copy in the temp directory, which then replaces the
 * destination. The static graphPath and graphLabels are shared between calls. The graph and labels
 * must be ready before the document body is written, and entry labels and map marker labels come
 * from the same table.
 */
using CydaNex.Dependency;
using CydaNex.Helpers;
using CydaNex.Interfaces;
using CydaNex.Models;
using CydaNex.Services;
using iTextSharp.text;
using iTextSharp.text.pdf;
using OxyPlot;
using OxyPlot.Series;
using Plugin.PdfRasterizer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Color = iTextSharp.text.Color;
using Document = iTextSharp.text.Document;
using Element = iTextSharp.text.Element;
using Image = iTextSharp.text.Image;

[assembly: Xamarin.Forms.Dependency(typeof(PDFGenerator))]
namespace CydaNex.Services
{
    internal class PDFGenerator : IPDFGenerator
    {
        /// <summary>
        /// Set at the start of each GeneratePdf call and read by CreateEntry, so CreateEntry
        /// depends on GeneratePdf having run.
        /// </summary>
        private PdfStrings pdfStrings;
        /// <summary>
        /// Empty until GenerateReportGraph writes the chart file.
        /// </summary>
        private static string graphPath = "";
        /// <summary>
        /// 62 labels: "A" to "Z" at 0 to 25, "a" to "z" at 26 to 51, "0" to "9" at 52 to 61.
        /// </summary>
        private static readonly string[] graphLabels = new string[26 + 26 + 10];
        
        /// <summary>
        /// Fills graphLabels.
        /// </summary>
        private static void GraphLabelInit()
        {
			// Example: i = 2 stores "C" at index 2 and "c" at index 28; rerunning rewrites the
			// same values.
			for (int i = 0; i < 26; ++i)
			{
                char la, lA;
                lA = (char)('A' + i);
                la = (char)('a' + i);
                graphLabels[i] = lA.ToString();
                graphLabels[26 + i] = la.ToString();
            }
            for (int i = 0; i < 10; ++i)
			{
                char ln;
                ln = (char)('0' + i);
                graphLabels[26 + 26 + i] = ln.ToString();
            }
		}

        /// <summary>
        /// Returns false when the destination already exists or the document fails to open, and
        /// true once the footer pass has replaced the file.
        /// </summary>
        public async Task<bool> GeneratePdf(string destination, string sessionName, string comment, PdfStrings strings)
        {
            pdfStrings = strings;
            // Convert to pdf
            var rasterizer = CrossPdfRasterizer.Current;
            // The chart is generated before the existence check, so graph.pdf is rewritten even
            // when this call returns false.
            GenerateReportGraph();
            PdfStyles.Init();
            GraphLabelInit();

            // File should not exist yet
            if (File.Exists(destination))
            {
                return false;
            }
            Document document = new Document();
            FileStream stream = new FileStream(destination, FileMode.OpenOrCreate);
            // Binding the writer to the stream makes document.Add write into the destination file.
            PdfWriter.GetInstance(document, stream);
            // Open doc to write
            document.Open();

            // If doc will not open, outputpdf is corrupted
            if (!document.IsOpen())
            {
                return false;
            }

            Paragraph title = new Paragraph(new Chunk(pdfStrings.RepTitle, PdfStyles.Title));
            document.Add(title);

            Paragraph spacer = new Paragraph(40)
            {
                new Chunk(" ")
            };
            document.Add(spacer);

            PdfPTable infoTable = new PdfPTable(2)
            {
                HorizontalAlignment = Element.ALIGN_LEFT,
            };

            // A position of exactly 0,0 in both coordinates counts as no location here and in
            // every later check.
            AudioMeasurement locatedMeasurement = null;

            foreach (AudioMeasurement audioMeasurement in PelsaDex.measurements)
            {
                if (audioMeasurement.Selected)
                {
                    if(audioMeasurement.Latitude != 0 || audioMeasurement.Longitude != 0)
                    {
                        locatedMeasurement = audioMeasurement;
                        break;
                    }
                }
            }

            // With two columns, a span of 2 puts site name and address on full-width rows, while
            // date and time, and then device and operator, share a row.
            infoTable.AddCell(CreateCell(pdfStrings.RepSiteName + " ", sessionName, 2));
            if (locatedMeasurement is not null)
            {
                infoTable.AddCell(CreateCell(pdfStrings.RepAddress + " ", locatedMeasurement.LocationAddress, 2));
            }
            // Date and time are those of report generation, not of any measurement.
            infoTable.AddCell(CreateCell(pdfStrings.RepDate + " ", DateTime.Now.ToLongDateString()));
            infoTable.AddCell(CreateCell(pdfStrings.RepTime + " ", DateTime.Now.ToLongTimeString()));
            infoTable.AddCell(CreateCell(pdfStrings.RepDevice + " ", PelsaDex.serial.ToString()));
            infoTable.AddCell(CreateCell(pdfStrings.RepOperator + " ", Settings.SettingsOperatorName));
            infoTable.WidthPercentage = 90;
            Paragraph p = new Paragraph();
            p.Add(infoTable);
            document.Add(p);

            // Create bar graph
            IEnumerable<string> pages = null;
            if (File.Exists(graphPath))
            {
                // Waits synchronously for rasterization; each page of the chart PDF becomes an
                // image file in the rasterizer's cache.
                var file = rasterizer.RasterizeAsync(graphPath, true).Result;
            
                // A lazy projection: the cleanup loop at the end enumerates file.Pages again
                // through it.
                pages = file.Pages.Select(pag => pag.Path);

                foreach (var pag in pages)
                {
                    if (File.Exists(pag))
                    {
                        var image = Image.GetInstance(pag);
                        image.SetDpi(92, 92);
                        // DPI and a 40 percent scale set the chart's printed size; leading 70
                        // gives the paragraph room above the image.
                        image.ScalePercent(40);
                        image.Alignment = Image.ALIGN_CENTER;

                        Paragraph barGraph = new Paragraph(70);
                        barGraph.Add(image);
                        document.Add(barGraph);
                    }
                }

            }
            
            // Create map
            bool haveGpsData = false;
            // Unlike the loop above, this one checks every measurement, selected or not. CreateMap
            // still returns null when no selected measurement has a position.
            foreach (AudioMeasurement audioMeasurement in PelsaDex.measurements)
            {
                if (audioMeasurement.Latitude != 0 || audioMeasurement.Longitude != 0)
                {
                    haveGpsData = true;
                    break;
                }
            }
            if(haveGpsData)
            {
                // CreateMap returns null when no selected measurement has a position or the
                // download fails, and the map is then left out.
                string path = await CreateMap();
                if (!string.IsNullOrEmpty(path))
                {
                    // Add map into document
                    Paragraph mapPar = new Paragraph();
                    Image map = Image.GetInstance(path);
                    map.SetDpi(92, 92);
                    map.ScalePercent(35);

                    map.EnableBorderSide(Rectangle.LEFT_BORDER);
                    map.EnableBorderSide(Rectangle.RIGHT_BORDER);
                    map.EnableBorderSide(Rectangle.BOTTOM_BORDER);
                    map.EnableBorderSide(Rectangle.TOP_BORDER);

                    // RGB border colour around a 2-point border on all four sides.
                    map.BorderColor = new Color(0,51,160);
                    map.BorderWidth = 2;

                    map.Alignment = Image.ALIGN_CENTER;

                    mapPar.Add(map);
                    document.Add(mapPar);
                }
            }

            // Document starts at page 2
            document.NewPage();

            // Output comment if it exists
            if(!string.IsNullOrWhiteSpace(comment))
            {
                // Whitespace-only comments are skipped, like empty ones.
                Paragraph commentPara = new Paragraph(pdfStrings.Comments, PdfStyles.Category1);
                Paragraph comments = new Paragraph(comment, PdfStyles.Text2);

                document.Add(commentPara);
                document.Add(comments);
            }
                
            // Output each measurement recording
            int recordingNumber = 0;
            // recordingNumber counts only selected measurements, as selectedNum does in CreateMap,
            // so heading letters match map markers. Example: selected A without position, then B
            // with one; the map marker is "B" and the entry reads measurement 2 (B).
            foreach (AudioMeasurement DmicData in PelsaDex.measurements)
            {
                if (DmicData.Selected)
                {
                    CreateEntry(document, DmicData, recordingNumber);
                    recordingNumber++;
                }
            }

            // Closing finishes the file so PdfReader can open it below.
            document.Close();

            // Page numbering, footer
            string outpdf = Path.Combine(App.TempDir, "out.pdf");
            // The finished report is read back and stamped into out.pdf, because page totals are
            // only known now.
            PdfReader pdfReader = new PdfReader(destination);
            PdfStamper pdfStamper = new PdfStamper(pdfReader, new FileStream(outpdf, FileMode.OpenOrCreate));

            int numberOfPages = pdfReader.NumberOfPages;
            // The counter is incremented inside GetOverContent, so pages are stamped as 1 to
            // numberOfPages, matching iText's 1-based page numbers.
            for (int i = 0; i < numberOfPages;)
            {
                PdfContentByte cb = pdfStamper.GetOverContent(++i);
                ColumnText ct = new ColumnText(cb);
                ColumnText ct2 = new ColumnText(cb);

                // Right-hand footer box, 80 points wide and 30 high, at the bottom edge.
                ct.SetSimpleColumn(document.PageSize.Width - 80, 0, document.PageSize.Width, 30);
                string pageStr = pdfStrings.RepPage;
                // Placeholders are filled in: a template such as "<x> / <y>" on page 2 of 5
                // becomes "2 / 5".
                pageStr = pageStr.Replace("<x>", i.ToString());
                pageStr = pageStr.Replace("<y>", numberOfPages.ToString());
                ct.AddElement(new Phrase(pageStr));
                ct.Go();

                // Left footer box runs from x = 20 up to where the page-number box begins.
                ct2.SetSimpleColumn(20, 0, document.PageSize.Width - 80, 30);
                ct2.AddElement(new Phrase(sessionName));
                ct2.Go();
            }
            pdfStamper.Close();
            pdfReader.Close();
            File.Delete(destination);
            // The stamped copy replaces the original at the destination path.
            File.Move(outpdf, destination);

            // Delete cache directory after it's done
            if (pages is not null)
            {
                foreach (var pag in pages)
                {
                    if (File.Exists(pag))
                    {
                        // Cuts the page path after the last occurrence of the cache directory
                        // name, giving the cache folder itself. Example: "/tmp/cache/x/p1.png"
                        // with name "cache" gives "/tmp/cache", deleted recursively. Later pages
                        // are then gone, so File.Exists skips them.
                        string path = pag.Substring(0, pag.LastIndexOf(rasterizer.RasterizationCacheDirectory));
                        path += rasterizer.RasterizationCacheDirectory;
                        if (Directory.Exists(path))
                        {
                            Directory.Delete(path, true);
                        }
                    }
                }
            }

            return true;
        }

        private static PdfPCell CreateCell(string category, string content)
        {
            // Single-column overload.
            return CreateCell(category, content, 1);
        }

        /// <summary>
        /// A borderless cell holding a category label in Category1 style followed by its value in
        /// Text style, with 23-point leading, spanning cSpan columns.
        /// </summary>
        private static PdfPCell CreateCell(string category, string content, int cSpan)
        {

            Chunk categoryChunk = new Chunk(category, PdfStyles.Category1);
            Chunk contentChunk = new Chunk(content, PdfStyles.Text);
            Phrase phrase = new Phrase(23)
                    {
                            categoryChunk,
                            contentChunk
                    };

            var cell = new PdfPCell()
            {
                Border = 0
            };
            cell.AddElement(phrase);
            cell.Colspan = cSpan;

            return cell;
        }

        /// <summary>
        /// Label and value in one paragraph, styled Category1 and Text.
        /// </summary>
        private static Paragraph CreateCategory(string category, string content)
        {
            Chunk categoryChunk = new Chunk(category, PdfStyles.Category1);
            Chunk contentChunk = new Chunk(content, PdfStyles.Text);
            var par = new Paragraph()
            {
                categoryChunk,
                contentChunk,
            };
            return par;
        }
        /// <summary>
        /// Same as above with an explicit leading.
        /// </summary>
        private static Paragraph CreateCategory(string category, string content, float leading)
        {
            Chunk categoryChunk = new Chunk(category, PdfStyles.Category1);
            Chunk contentChunk = new Chunk(content, PdfStyles.Text);
            var par = new Paragraph(leading)
            {
                categoryChunk,
                contentChunk,
            };
            return par;
        }

        /// <summary>
        /// Label and value styled Category2 and Text2, as used for measurement entries.
        /// </summary>
        private static Paragraph CreateCategory2(string category, string content)
        {
            Chunk categoryChunk = new Chunk(category, PdfStyles.Category2);
            Chunk contentChunk = new Chunk(content, PdfStyles.Text2);
            var par = new Paragraph()
            {
                categoryChunk,
                contentChunk,
            };
            return par;
        }
        /// <summary>
        /// Same as above with an explicit leading.
        /// </summary>
        private static Paragraph CreateCategory2(string category, string content, float leading)
        {
            Chunk categoryChunk = new Chunk(category, PdfStyles.Category2);
            Chunk contentChunk = new Chunk(content, PdfStyles.Text2);
            var par = new Paragraph(leading)
            {
                categoryChunk,
                contentChunk,
            };
            return par;
        }

        /// <summary>
        /// Creates a data entry
        /// </summary>
        /// <param name="document"></param>
        /// <param name="measurement"></param>
        /// <param name="number"></param>
        private void CreateEntry(Document document, AudioMeasurement measurement, int number)
        {
            // Create underline section
            var underline = new Paragraph(30)
            {
                new Chunk(pdfStrings.RepMeas + " " + (number+1).ToString() + " (" + graphLabels[number] + ")", PdfStyles.Subtitle)
            };
            // For number = 2 the heading shows 3 and label "C": the displayed number is one-based
            // while the label index is zero-based.
            document.Add(underline);

            // Create spl entry
            document.Add(CreateCategory2(pdfStrings.Level + " ", measurement.Min_m.ToString()));

            // Local date and time from the stored UNIX time
            document.Add(CreateCategory2(pdfStrings.DateTime + " ", DateTimeOffset.FromUnixTimeSeconds((long)measurement.TimeUTC).LocalDateTime.ToString()));

            // Address, latitude and longitude are added only for measurements with a position.
            if (measurement.Latitude != 0 || measurement.Longitude != 0)
            {
                // Add geodata if it exists
                document.Add(CreateCategory2(pdfStrings.AddressStr + ": ", measurement.Address.Thoroughfare + ", " + measurement.Address.Locality + " " + measurement.Address.PostalCode));
                document.Add(CreateCategory2(pdfStrings.Latitude + ": ", measurement.Latitude.ToString()));
                document.Add(CreateCategory2(pdfStrings.Longitude + ": ", measurement.Longitude.ToString()));
            }

            // The file name is listed only when the measurement's file was downloaded.
            if (measurement.FileDownloaded)
            {
                document.Add(CreateCategory2(pdfStrings.FileName + ": ", measurement.FileName));
            }
        }

        /// <summary>
        /// Builds a static map request with one labelled marker per located selected measurement,
        /// downloads the image into pic.png in the temp directory and returns that path, or null.
        /// </summary>
        private static async Task<string> CreateMap()
        {
            string localPath;
            string parameters = Helpers.Settings.MapServicesUrl + "/maps/api/staticmap?";

            string markers = "";
            // Fills the label table so markers can be labelled even when this is called on its
            // own.
            GraphLabelInit();
            // Find average positions of measurements
            double latMaxIn, latMinIn, latAvg;
            double lonMaxIn, lonMinIn, lonAvg;
            latMaxIn = 0.0;
            latMinIn = 0.0;
            latAvg = 0.0;
            lonMaxIn = 0.0;
            lonMinIn = 0.0;
            lonAvg = 0.0;
            // markersNum counts located selected measurements; selectedNum counts every selected
            // one, so labels match entry numbering in the report.
            int markersNum = 0;
            int selectedNum = 0;
            foreach (AudioMeasurement measurement in PelsaDex.measurements)
            {
                if (measurement.Selected)
                {
                    if (measurement.Latitude != 0 || measurement.Longitude != 0)
                    {
                        // The first located measurement sets both bounds, so a default of 0 never
                        // widens the box.
                        if (markersNum == 0)
                        {
                            latMaxIn = measurement.Latitude;
                            latMinIn = measurement.Latitude;
                            lonMaxIn = measurement.Longitude;
                            lonMinIn = measurement.Longitude;
                        }
                        else
                        {
                            if (measurement.Latitude < latMinIn)
                                latMinIn = measurement.Latitude;
                            if (measurement.Latitude > latMaxIn)
                                latMaxIn = measurement.Latitude;

                            if (measurement.Longitude < lonMinIn)
                                lonMinIn = measurement.Longitude;
                            if (measurement.Longitude > lonMaxIn)
                                lonMaxIn = measurement.Longitude;
                        }

                        // InvariantCulture keeps a dot as the decimal separator, so the lat,lon
                        // pair stays intact in cultures using commas. Example: label A at 51.5,
                        // -0.12 gives "markers=color:blue|label:A|51.5,-0.12&".
                        markers += "markers=color:blue|label:" + graphLabels[selectedNum] + "|" + measurement.Latitude.ToString(CultureInfo.InvariantCulture) + "," + measurement.Longitude.ToString(CultureInfo.InvariantCulture) + "&";

                        markersNum++;
                    }
                    selectedNum++;
                }
            }
            // Without any marker there is nothing to draw, so no request is made.
            if (markersNum == 0)
            {
                return null;
            }

            // If there is only one measurements both averages become the same lat/lon
            latAvg = (latMaxIn + latMinIn) / 2;
            // Both centre values are bounding-box midpoints, not means: latitudes 10, 10 and 40
            // give 25, not 20.
            lonAvg = (lonMaxIn + lonMinIn) / 2;

            // Each parameter ends with "&"; the key is appended last, so the URL needs no trailing
            // separator.
            parameters += "center=" + latAvg.ToString(CultureInfo.InvariantCulture) + "," + lonAvg.ToString(CultureInfo.InvariantCulture) + "&";
            // Parameters for map creation
            parameters += "size=640x396&" + "scale=2&";

            // Add markers to the parameters
            parameters += markers;

            // Key for using StaticMapApi
            parameters += "key=YOUR_GOOGLE_MAPS_API_KEY";

            byte[] locationMapPic;
            try
            {
                // Only HttpRequestException is caught here; other exceptions reach GeneratePdf.
                locationMapPic = await Utility.GetHttpClient().GetByteArrayAsync(parameters);
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                Console.WriteLine("Get static map failed: " + e.Message);
                return null;
            }

            if (locationMapPic is null)
            {
                return null;
            }

            // delete pic.png if it existed already
            localPath = Path.Combine(App.TempDir, "pic.png");
            // An older map image is removed first so no leftover bytes remain from a larger
            // earlier file.
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
            // create pic.png and save the map png to it
            FileStream locationFile = new FileStream(localPath, FileMode.OpenOrCreate);
            // The downloaded bytes are written as they are, with no check of the image format.
            locationFile.Write(locationMapPic, 0, locationMapPic.Length);
            locationFile.Close();

            return localPath;
        }

        /// <summary>
        /// Builds one column per selected measurement, exports the plot to graph.pdf in the temp
        /// directory, and records that path in graphPath.
        /// </summary>
        private static void GenerateReportGraph()
        {
            var sr = new ColumnSeries();
            
            string dir = App.TempDir;

            if (!Directory.Exists(dir))
            {
                // Creates the temp directory if needed, because both graph.pdf and, later, out.pdf
                // and pic.png are written there.
                Directory.CreateDirectory(dir);
            }

            // Bars are added for selected measurements
            foreach (AudioMeasurement DmicData in PelsaDex.measurements)
            {
                if (DmicData.Selected)
                {
                    // Values above 99 are drawn as 99: 120 gives a 99 bar, 85 stays 85. The report
                    // text still shows the real value.
                    if(DmicData.Min_m > 99)
                    {
                        sr.Items.Add(new ColumnItem(99, -1));
                    }
                    else
                    {
                        sr.Items.Add(new ColumnItem(DmicData.Min_m, -1));
                    }
                }
            }

            // EmailGraph wraps the series into the MeasPlot model that is exported below.
            EmailGraph gr = new EmailGraph(sr);

            string path = Path.Combine(dir, "graph.pdf");
            // An older chart is deleted first so the export starts from an empty file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            // The chart is exported as a 1200 by 500 PDF page, which GeneratePdf then rasterizes.
            var pdfExporter = new OxyPlot.PdfExporter { Width = 1200, Height = 500 };
            pdfExporter.Export(gr.MeasPlot, fs);
            fs.Close();

            // Set only after the export completes, so GeneratePdf's File.Exists check finds a
            // finished file.
            graphPath = path;
        }
    }
}
