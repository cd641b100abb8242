// Stand-in for OxyPlot.Xamarin.Forms' PlotView and its native renderers: a plain Xamarin.Forms view holding the
// PlotModel; nothing is drawn on screen. TapBar does what a user's finger on a column does: it lays the model
// out (rendering it off screen), pans the category axis if the column is out of view, and raises the model's
// touch events at the column's centre.
using System;
using System.IO;
using System.Linq;
using OxyPlot.Series;
using Xamarin.Forms;

namespace OxyPlot.Xamarin.Forms
{
    public class PlotView : View
    {
        public static readonly BindableProperty ModelProperty =
            BindableProperty.Create(nameof(Model), typeof(PlotModel), typeof(PlotView));

        private const double DefaultSize = 1000;

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        /// <summary>
        /// Taps the column at the given item index of the model's column series.
        /// </summary>
        public void TapBar(int index)
        {
            PlotModel model = Model ?? throw new InvalidOperationException("The plot has no model.");
            ColumnSeries series = model.Series.OfType<ColumnSeries>().FirstOrDefault()
                ?? throw new InvalidOperationException("The plot has no column series.");
            if (index < 0 || index >= series.Items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "The plot has " + series.Items.Count + " columns.");
            }

            Layout(model);
            // Swipe the category axis until the whole column is in view, as the user would before tapping it.
            var axis = series.XAxis;
            double shift = 0;
            if (index - 0.5 < axis.ActualMinimum)
            {
                shift = index - 0.5 - axis.ActualMinimum;
            }
            else if (index + 0.5 > axis.ActualMaximum)
            {
                shift = index + 0.5 - axis.ActualMaximum;
            }
            if (shift != 0)
            {
                axis.Pan(-shift * axis.Scale);
                Layout(model);
            }

            ScreenPoint point = series.Transform(index, series.Items[index].Value / 2);
            var touch = new OxyTouchEventArgs(new[] { point }, new[] { point });
            model.HandleTouchStarted(this, touch);
            model.HandleTouchCompleted(this, new OxyTouchEventArgs(new[] { point }, new[] { point }));
        }

        private void Layout(PlotModel model)
        {
            double width = Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : DefaultSize;
            double height = Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : DefaultSize;
            PdfExporter.Export(model, Stream.Null, width, height);
        }
    }
}
