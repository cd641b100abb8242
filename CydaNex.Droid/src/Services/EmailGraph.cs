/*
 * Builds an OxyPlot column chart model from a caller's series, with a bottom category axis
 * carrying one generated label per column and a left value axis topped at 105. The constructor
 * fills the label table before reading from it, then stacks the series, colors it with normalBar
 * and exposes the result through MeasPlot. Labels exist for at most 62 columns.
 */
using Android.Graphics;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Xamarin.Forms;
using OxyPlot.Series;

namespace CydaNex.Services
{
    public class EmailGraph
    {
        private readonly string[] axisLabels = new string[62];

        public  OxyColor normalBar = OxyColor.FromRgb(77, 164, 249);

        public OxyPlot.PlotModel MeasPlot { get; set; }

        public EmailGraph(ColumnSeries series)
        {
            CategoryAxis Xaxis = new CategoryAxis();
            LinearAxis Yaxis = new LinearAxis();

            AxisLabelInit();

            Xaxis.Position = AxisPosition.Bottom;
            Xaxis.MajorGridlineStyle = LineStyle.Solid;
            Xaxis.MinorGridlineStyle = LineStyle.Dot;
            Xaxis.AbsoluteMinimum = -1;
            // Setting both the absolute and the visible range to -1..Count leaves one empty slot
            // on each side; with 5 items the axis spans -1 to 5 around columns 0–4.
            Xaxis.AbsoluteMaximum = series.Items.Count;
            Xaxis.Minimum = -1;
            Xaxis.Maximum = series.Items.Count;
            Xaxis.AxislineThickness = 200;
            Xaxis.FontSize = 35;            
            for (int i = 0; i < series.Items.Count; i++)
            {
                Xaxis.Labels.Add(axisLabels[i]);
            }

            Yaxis.Position = AxisPosition.Left;
            Yaxis.MajorGridlineStyle = LineStyle.Dot;
            Yaxis.MinorGridlineStyle = LineStyle.Dot;
            Yaxis.IsZoomEnabled = false;
            Yaxis.IsPanEnabled = false;
            Yaxis.AxislineThickness = 200;
            Yaxis.FontSize = 35;
            Yaxis.Maximum = 105;

            MeasPlot = new PlotModel();
            MeasPlot.Axes.Add(Xaxis);
            MeasPlot.Axes.Add(Yaxis);
            series.IsStacked = true;
            series.FillColor = normalBar;
            MeasPlot.Series.Add(series);
        }
        void AxisLabelInit()
        {
            for (int i = 0; i < 26; i++)
            {
                char h = (char)('A' + i);
                char l = (char)('a' + i);

                // Each index gets a 1-based number plus its letter: i=0 gives "1(A)", and index 26
                // gives "27(a)".
                axisLabels[i] = (i + 1) + "(" + h + ")";
                axisLabels[26 + i] = (i + 27) + "(" + l + ")";
            }
            for (int i = 0; i < 10; i++)
            {
                char h = (char)('0' + i);
                axisLabels[52 + i] = (i + 49) + "(" + h + ")";
            }
        }
    }
}
