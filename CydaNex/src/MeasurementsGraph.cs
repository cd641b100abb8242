/*
 * Builds an OxyPlot column chart with one bar per entry in PelsaDex.measurements, labelled 1 to N,
 * and a dot above each measurement whose FileSize is nonzero. The constructor sets up a pannable
 * category axis and a fixed value axis, then clamps each Min_m into the series. It then calls
 * resetColors, which callers reuse to recolour bars by selection and dots by whether the recording
 * exists in App.RecDir. The series passed in must stay paired index for index with the
 * measurements array, because both methods index the two together.
 */
using System.IO;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xamarin.Forms;

namespace CydaNex
{
    public class MeasurementsGraph
    {
        /// <summary>
        /// Up to 6 categories are visible at first, and fewer when there are fewer measurements;
        /// maxMax sets the widest span, in categories, that the view can be zoomed out to.
        /// </summary>
        private const int defaultMax = 6;
        private const int maxMax = 21;

        public PlotModel measPlot { get; set; }

        public OxyColor normalBar = OxyColor.FromRgb(77, 164, 249);
        public OxyColor inactiveBar = OxyColor.FromRgb(169, 169, 169);
        public OxyColor recBar = OxyColor.FromRgb(48, 54, 255);
        public OxyColor selBar = OxyColor.FromRgb(128, 239, 122);

        public MeasurementsGraph(ColumnSeries series)
        {
            // Bars sit at 0..N-1, and panning is bounded to -1..N, one slot beyond each end.
            var categoryAxis = new CategoryAxis
            {
                Position = AxisPosition.Bottom,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineStyle = LineStyle.Dot,
                AbsoluteMinimum = -1,
                AbsoluteMaximum = PelsaDex.measurements.Length,
                Minimum = -1,
                MaximumRange = maxMax,
                IsPanEnabled = true
            };
            // For example, 3 measurements give an initial view of -1..3, while 10 give -1..6 and
            // the rest are reached by panning.
            if (PelsaDex.measurements.Length < defaultMax)
                categoryAxis.Maximum = PelsaDex.measurements.Length;
            else
                categoryAxis.Maximum = defaultMax;

            var linearAxis = new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Dot,
                MinorGridlineStyle = LineStyle.Dot,
                IsZoomEnabled = false,
                IsPanEnabled = false
            };

            measPlot = new PlotModel();
            measPlot.Axes.Add(categoryAxis);
            measPlot.Axes.Add(linearAxis);

            // Create measurement data
            series.IsStacked = true;
            series.FillColor = normalBar;

            for (int i = 0; i < PelsaDex.measurements.Length; i++)
            {
                categoryAxis.Labels.Add((i+1).ToString());

                // Bar heights are clamped to 5..99 without changing the stored value; for example,
                // 2 plots as 5 and 120 plots as 99.
                if (PelsaDex.measurements[i].Min_m < 5)
                {
                    // A category index of -1 places the bar by its order in the series, so bar i
                    // lands at category i.
                    series.Items.Add(new ColumnItem(5, -1));
                }
                else if (PelsaDex.measurements[i].Min_m > 99)
                {
                    series.Items.Add(new ColumnItem(99, -1));
                }
                else
                {
                    series.Items.Add(new ColumnItem(PelsaDex.measurements[i].Min_m, -1));
                }
            }
            
            // The initial colouring highlights the first bar in single-selection mode.
            resetColors(series, 0, false);

            measPlot.Series.Add(series);

            for (int i = 0; i < PelsaDex.measurements.Length; i++)
            {
                // The dot's X is the measurement index, which resetColors reads back to locate the
                // file.
                if (PelsaDex.measurements[i].FileSize != 0)
                {
                    TextAnnotation selectionPoint = new TextAnnotation();
                    selectionPoint.TextPosition = new DataPoint(i,0);
                    selectionPoint.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
                    selectionPoint.Text = "●";
                    // A transparent stroke hides the annotation border, leaving only the dot
                    // glyph.
                    selectionPoint.Stroke = OxyColor.FromArgb(0,0,0,0);
                    selectionPoint.TextColor = OxyColor.FromRgb(255, 0, 0);
                    selectionPoint.Offset = new ScreenVector(0.6, 0);
                    measPlot.Annotations.Add(selectionPoint);
                }
            }
        }

        /// <summary>
        /// sendMode colours every measurement with selected set; otherwise only selIndex. Assumes series
        /// has one item per measurement in the same order.
        /// </summary>
        public void resetColors(ColumnSeries series, int selIndex, bool sendMode)
        {
            if (sendMode)
            {
                for (int i = 0; i < PelsaDex.measurements.Length; i++)
                {
                    if (PelsaDex.measurements[i].Selected)
                        series.Items[i].Color = selBar;
                    else
                        series.Items[i].Color = normalBar;
                }
            }
            else
            {
                for (int i = 0; i < PelsaDex.measurements.Length; i++)
                {
                    if (i == selIndex)
                        series.Items[i].Color = selBar;
                    else
                        series.Items[i].Color = normalBar;
                }
            }

            // Each annotation is matched to its measurement by casting its X position back to an
            // int, so every annotation on the plot must be one of these dots.
            for (int i = 0; i < measPlot.Annotations.Count; i++)
            {
                var pos = (int)((TextAnnotation)measPlot.Annotations[i]).TextPosition.X;
                // The dot turns green when the file exists under App.RecDir and red otherwise; the
                // check runs on every call, so a new download shows on the next recolour.
                if (File.Exists(Path.Combine(App.RecDir, PelsaDex.measurements[pos].FileName)))
                {
                    measPlot.Annotations[i].TextColor = OxyColor.FromRgb(0, 145, 0);
                }
                else
                {
                    measPlot.Annotations[i].TextColor = OxyColor.FromRgb(255, 0, 0);
                }
            }
        }
    }
}
