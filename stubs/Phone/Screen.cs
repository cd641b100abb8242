// Stand-in for the phone's screen: shows the current page as numbered text lines (title,
// toolbar items, labels, buttons, entries, switches, list rows, the open alert, action sheet or
// Android dialog) and takes the commands a person would give by touch: tap N, type N TEXT,
// row N, back, answer TEXT. It also tells pages when they appear and disappear, as a renderer
// does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Phone
{
    /// <summary>
    /// Keeps a list of the last rendered screen's touch actions, numbered in the same order as the
    /// text lines. Alerts from MessagingCenter and Android dialogs are listed after the page lines.
    /// Command first renders the screen again on the UI thread, so a number always refers to the
    /// same line the last render showed. Pages are drawn as text lines rather than by native
    /// renderers.
    /// </summary>
    public class Screen
    {
        readonly List<object> alerts = new List<object>();
        readonly List<Action<string>> actions = new List<Action<string>>();
        Page visible;
        int pageLines;
        bool overlayOpen;

        public Screen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => AddAlert(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => AddAlert(args));
            MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, (page, args) => AddAlert(args));
            Application.Current.ModalPushed += (s, e) => PostUpdateVisible();
            Application.Current.ModalPopped += (s, e) => PostUpdateVisible();
            if (Application.Current.MainPage is NavigationPage navigation)
            {
                navigation.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == NavigationPage.CurrentPageProperty.PropertyName)
                    {
                        PostUpdateVisible();
                    }
                };
            }
            UpdateVisible();
        }

        void AddAlert(object args)
        {
            lock (alerts)
            {
                alerts.Add(args);
            }
        }

        /// <summary>
        /// The page on top: the last modal page, else the navigation page's current page.
        /// </summary>
        static Page TopPage()
        {
            Page main = Application.Current.MainPage;
            Page top = main.Navigation.ModalStack.LastOrDefault() ?? main;
            while (top is NavigationPage navigation && navigation.CurrentPage != null)
            {
                top = navigation.CurrentPage;
            }
            return top;
        }

        void PostUpdateVisible()
        {
            UiThread.Instance.Post(_ => UpdateVisible(), null);
        }

        void UpdateVisible()
        {
            // Pages on the stacks have a renderer on a real phone; alerts they ask for are shown
            // only once it is there.
            Page main = Application.Current.MainPage;
            main.IsPlatformEnabled = true;
            foreach (Page page in main.Navigation.NavigationStack.Concat(main.Navigation.ModalStack))
            {
                page.IsPlatformEnabled = true;
            }
            Page top = TopPage();
            if (top == visible)
            {
                return;
            }
            Page previous = visible;
            visible = top;
            previous?.SendDisappearing();
            top.SendAppearing();
        }

        /// <summary>
        /// The screen as text, one numbered line per thing that can be read or touched.
        /// </summary>
        public Task<string> Render()
        {
            return Device.InvokeOnMainThreadAsync(RenderOnUiThread);
        }

        string RenderOnUiThread()
        {
            actions.Clear();
            var text = new StringBuilder();
            Page page = TopPage();
            text.AppendLine("== " + (page.Title ?? page.GetType().Name) + " ==");
            foreach (ToolbarItem item in page.ToolbarItems)
            {
                Line(text, "toolbar: " + item.Text + Disabled(((IMenuItemController)item).IsEnabled), _ => ((IMenuItemController)item).Activate());
            }
            if (page is ContentPage content && content.Content != null)
            {
                RenderView(text, content.Content, 0);
            }
            pageLines = actions.Count;
            lock (alerts)
            {
                alerts.RemoveAll(IsAnswered);
                overlayOpen = alerts.Count > 0 || Android.App.Dialog.Showing.Count > 0;
                foreach (object alert in alerts)
                {
                    RenderAlert(text, alert);
                }
            }
            foreach (Android.App.Dialog dialog in Android.App.Dialog.Showing)
            {
                text.AppendLine("-- dialog: " + dialog.Title);
                if (dialog is Android.App.AlertDialog alert)
                {
                    if (!string.IsNullOrEmpty(alert.Message))
                    {
                        text.AppendLine("   " + alert.Message);
                    }
                    foreach (Android.Widget.TextView view in alert.Views.OfType<Android.Widget.TextView>())
                    {
                        if (view is Android.Widget.EditText edit)
                        {
                            Line(text, "entry: " + edit.Text, typed => edit.Text = typed);
                        }
                        else
                        {
                            text.AppendLine("   " + view.Text);
                        }
                    }
                    text.AppendLine("   " + string.Join(" ", alert.Buttons.Values.Select(b => "[" + b + "]")));
                }
            }
            return text.ToString();
        }

        static bool IsAnswered(object alert)
        {
            switch (alert)
            {
                case AlertArguments a: return a.Result.Task.IsCompleted;
                case ActionSheetArguments s: return s.Result.Task.IsCompleted;
                case PromptArguments p: return p.Result.Task.IsCompleted;
            }
            return true;
        }

        static void RenderAlert(StringBuilder text, object alert)
        {
            switch (alert)
            {
                case AlertArguments a:
                    text.AppendLine("-- alert: " + a.Title);
                    text.AppendLine("   " + a.Message);
                    text.AppendLine("   " + (a.Accept != null ? "[" + a.Accept + "] " : "") + "[" + a.Cancel + "]");
                    break;
                case ActionSheetArguments s:
                    text.AppendLine("-- action sheet: " + s.Title);
                    text.AppendLine("   " + string.Join(" ", s.Buttons.Append(s.Destruction).Append(s.Cancel).Where(b => b != null).Select(b => "[" + b + "]")));
                    break;
                case PromptArguments p:
                    text.AppendLine("-- prompt: " + p.Title);
                    text.AppendLine("   " + p.Message + " [" + p.Accept + "] [" + p.Cancel + "]");
                    break;
            }
        }

        void Line(StringBuilder text, string line, Action<string> action)
        {
            actions.Add(action);
            text.AppendLine(actions.Count.ToString().PadLeft(3) + ". " + line);
        }

        /// <summary>
        /// The text with each icon-font glyph (private-use character) written as its code, e.g.
        /// [F16C].
        /// </summary>
        static string Shown(string text)
        {
            return text == null ? null : string.Concat(text.Select(c => c >= '\uE000' && c <= '\uF8FF' ? "[" + ((int)c).ToString("X4") + "]" : c.ToString()));
        }

        static string Disabled(bool isEnabled)
        {
            return isEnabled ? "" : " (disabled)";
        }

        static string ColourName(OxyPlot.OxyColor colour)
        {
            return colour.R > colour.G && colour.R > colour.B ? "red" : colour.G >= colour.B ? "green" : "blue";
        }

        static string LatLon(fivenine.UnifiedMaps.Position position)
        {
            return position.Latitude.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture) + "," + position.Longitude.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        }

        void RenderView(StringBuilder text, Element element, int depth)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            switch (element)
            {
                case Label label:
                    string labelText = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(labelText))
                    {
                        var tap = label.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                        Line(text, (tap != null ? "label (tap): " : "label: ") + Shown(labelText).Replace("\n", " / "), _ => tap?.SendTapped(label));
                    }
                    return;
                case Button button:
                    Line(text, "button: " + Shown(button.Text) + Disabled(button.IsEnabled), _ =>
                    {
                        if (button.IsEnabled)
                        {
                            ((IButtonController)button).SendClicked();
                        }
                    });
                    return;
                case Entry entry:
                    Line(text, "entry: " + (entry.Placeholder != null ? entry.Placeholder + " = " : "") + (entry.IsPassword && !string.IsNullOrEmpty(entry.Text) ? "****" : entry.Text), typed =>
                    {
                        // Typed text goes in through the renderer's path, as a person's typing does, so bindings stay.
                        ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, typed);
                        ((IEntryController)entry).SendCompleted();
                    });
                    return;
                case Editor editor:
                    Line(text, "editor: " + (editor.Placeholder != null ? editor.Placeholder + " = " : "") + editor.Text, typed => ((IElementController)editor).SetValueFromRenderer(Editor.TextProperty, typed));
                    return;
                case Switch toggle:
                    // A disabled switch still flips here, because this action checks no IsEnabled;
                    // in Xamarin.Forms on Android a disabled switch ignores touches.
                    Line(text, "switch: " + (toggle.IsToggled ? "on" : "off") + Disabled(toggle.IsEnabled), _ => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case ProgressBar progress:
                    text.AppendLine("     progress: " + Math.Round(progress.Progress * 100) + "%");
                    return;
                case Image image when image.Source is FileImageSource file:
                    text.AppendLine("     image: " + file.File);
                    return;
                case ListView list:
                    RenderList(text, list);
                    return;
                case OxyPlot.Xamarin.Forms.PlotView plot:
                    // One line per column (axis number, value, colour, and the colour of a dot on it); a tap is a finger on it.
                    var columns = plot.Model?.Series.OfType<OxyPlot.Series.ColumnSeries>().FirstOrDefault();
                    for (int i = 0; columns != null && i < columns.Items.Count; i++)
                    {
                        int bar = i;
                        var dot = plot.Model.Annotations.OfType<OxyPlot.Annotations.TextAnnotation>().FirstOrDefault(a => (int)a.TextPosition.X == bar);
                        Line(text, "bar " + (bar + 1) + ": " + columns.Items[bar].Value + " " + ColourName(columns.Items[bar].Color.GetActualColor(columns.FillColor))
                            + (dot != null ? " " + dot.Text + ColourName(dot.TextColor) : ""), _ => plot.TapBar(bar));
                    }
                    return;
                case fivenine.UnifiedMaps.UnifiedMap map:
                    // The map's centre ("type N lat,lon" drags the map there) and one line per pin (a tap selects it).
                    var centre = map.VisibleRegion?.Center;
                    Line(text, "map centre: " + (centre == null ? "" : LatLon(centre.Value)), typed =>
                    {
                        string[] parts = typed?.Split(',') ?? new string[0];
                        if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lat)
                            && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lon))
                        {
                            map.SimulatePan(new fivenine.UnifiedMaps.Position(lat, lon));
                        }
                    });
                    foreach (var pin in (map.Pins ?? Enumerable.Empty<fivenine.UnifiedMaps.MapPin>()).ToList())
                    {
                        Line(text, "pin: " + pin.Title + " | " + pin.Snippet + " | " + LatLon(pin.Location) + (map.SelectedItem == pin ? " (selected)" : ""), _ => map.SimulatePinTap(pin));
                    }
                    return;
            }
            var tapped = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tapped != null)
            {
                Line(text, "tap area: " + element.GetType().Name, _ => tapped.SendTapped((View)element));
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                RenderView(text, child, depth + 1);
            }
        }

        void RenderList(StringBuilder text, ListView list)
        {
            var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count; g++)
                {
                    var group = templated.GetGroup(g);
                    text.AppendLine("   # " + CellText(group.HeaderContent));
                    for (int i = 0; i < group.Count; i++)
                    {
                        RenderRow(text, list, group[i], g, i);
                    }
                }
                return;
            }
            for (int i = 0; i < templated.Count; i++)
            {
                RenderRow(text, list, templated[i], -1, i);
            }
        }

        void RenderRow(StringBuilder text, ListView list, Cell cell, int group, int index)
        {
            Line(text, "row: " + CellText(cell) + Disabled(cell.IsEnabled), _ =>
            {
                if (!cell.IsEnabled)
                {
                    return;
                }
                if (group < 0)
                {
                    list.NotifyRowTapped(index, cell);
                }
                else
                {
                    list.NotifyRowTapped(group, index, cell);
                }
            });
            foreach (MenuItem item in cell.ContextActions)
            {
                // Context actions are listed and tapped here as ordinary lines; on Android they
                // appear only after a long press on the row.
                Line(text, "   action: " + item.Text, _ => ((IMenuItemController)item).Activate());
            }
        }

        static string CellText(Cell cell)
        {
            switch (cell)
            {
                case null:
                    return "";
                case TextCell textCell:
                    return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
                case SwitchCell switchCell:
                    return switchCell.Text + ": " + (switchCell.On ? "on" : "off");
                case ViewCell viewCell:
                    var parts = new List<string>();
                    CollectTexts(viewCell.View, parts);
                    return string.Join(" | ", parts);
            }
            return cell.ToString();
        }

        static void CollectTexts(Element element, List<string> parts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            switch (element)
            {
                case Label label when !string.IsNullOrEmpty(label.Text):
                    parts.Add(label.Text.Replace("\n", " / "));
                    return;
                case Entry entry:
                    parts.Add("[" + entry.Text + "]");
                    return;
                case Switch toggle:
                    parts.Add(toggle.IsToggled ? "on" : "off");
                    return;
                case CheckBox check:
                    parts.Add(check.IsChecked ? "[x]" : "[ ]");
                    return;
            }
            if (element != null)
            {
                foreach (Element child in ((IElementController)element).LogicalChildren)
                {
                    CollectTexts(child, parts);
                }
            }
        }

        /// <summary>
        /// Runs one command as a touch on the screen, then waits for the screen to settle.
        /// Returns an error text, or null when the command was taken.
        /// </summary>
        public async Task<string> Command(string line)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return null;
            }
            string error = await Device.InvokeOnMainThreadAsync(() => RunOnUiThread(words, line.Trim()));
            await Settle();
            return error;
        }

        string RunOnUiThread(string[] words, string line)
        {
            RenderOnUiThread();
            switch (words[0].ToLowerInvariant())
            {
                case "tap":
                case "row":
                    return Act(words, null);
                case "type":
                    return words.Length < 3 ? "type N TEXT" : Act(words, words[2]);
                case "back":
                    Back();
                    return null;
                case "answer":
                    return Answer(line.Substring(words[0].Length).Trim());
            }
            return "unknown command: " + words[0];
        }

        string Act(string[] words, string argument)
        {
            if (words.Length < 2 || !int.TryParse(words[1], out int n) || n < 1 || n > actions.Count)
            {
                return "no line " + (words.Length > 1 ? words[1] : "");
            }
            if (overlayOpen && n <= pageLines)
            {
                return "a dialog is open: answer it first";
            }
            actions[n - 1](argument);
            return null;
        }

        void Back()
        {
            // Back closes an open dialog first, as its cancel does.
            lock (alerts)
            {
                switch (alerts.LastOrDefault(a => !IsAnswered(a)))
                {
                    case AlertArguments a:
                        a.SetResult(false);
                        return;
                    case ActionSheetArguments s:
                        s.SetResult(s.Cancel);
                        return;
                    case PromptArguments p:
                        p.SetResult(null);
                        return;
                }
            }
            Android.App.Dialog dialog = Android.App.Dialog.Showing.LastOrDefault();
            if (dialog != null)
            {
                dialog.Back();
                return;
            }
            Page main = Application.Current.MainPage;
            Page modal = main.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                {
                    main.Navigation.PopModalAsync();
                }
                return;
            }
            // If the page does not handle back, nothing more happens here; on Android the
            // activity's own back handling would then run and close the app's screen.
            main.SendBackButtonPressed();
        }

        string Answer(string choice)
        {
            lock (alerts)
            {
                alerts.RemoveAll(IsAnswered);
                object alert = alerts.LastOrDefault();
                bool Is(string text) => text != null && string.Equals(text, choice, StringComparison.OrdinalIgnoreCase);
                switch (alert)
                {
                    case AlertArguments a when Is(a.Accept) || Is(a.Cancel):
                        a.SetResult(Is(a.Accept));
                        return null;
                    case ActionSheetArguments s when s.Buttons.Append(s.Cancel).Append(s.Destruction).Any(Is):
                        s.SetResult(s.Buttons.Append(s.Cancel).Append(s.Destruction).First(Is));
                        return null;
                    case PromptArguments p:
                        // Any answer other than the Cancel text becomes the prompt's result, even
                        // the Accept button's text: "answer OK" gives "OK". In Xamarin.Forms,
                        // Accept returns what was typed into the prompt's entry.
                        p.SetResult(Is(p.Cancel) ? null : choice);
                        return null;
                }
            }
            if (Android.App.Dialog.Showing.LastOrDefault() is Android.App.AlertDialog dialog)
            {
                foreach (var button in dialog.Buttons)
                {
                    if (string.Equals(button.Value, choice, StringComparison.OrdinalIgnoreCase))
                    {
                        dialog.Click(button.Key);
                        return null;
                    }
                }
            }
            return "nothing to answer with " + choice;
        }

        /// <summary>
        /// Waits until the screen has not changed for a short while.
        /// </summary>
        public async Task Settle(int quietMs = 300, int maxMs = 5000)
        {
            string last = await Render();
            for (int waited = 0; waited < maxMs; waited += quietMs)
            {
                await Task.Delay(quietMs);
                string now = await Render();
                if (now == last)
                {
                    return;
                }
                last = now;
            }
        }

        /// <summary>
        /// Waits until the screen shows the text; returns the screen, or throws on time-out.
        /// </summary>
        public Task<string> WaitFor(string expected, int timeoutMs = 15000)
        {
            return WaitUntil(screen => screen.Contains(expected), "show \"" + expected + "\"", timeoutMs);
        }

        /// <summary>
        /// Waits until the screen no longer shows the text.
        /// </summary>
        public Task<string> WaitForGone(string text, int timeoutMs = 15000)
        {
            return WaitUntil(screen => !screen.Contains(text), "lose \"" + text + "\"", timeoutMs);
        }

        async Task<string> WaitUntil(Func<string, bool> condition, string what, int timeoutMs)
        {
            string screen = "";
            for (int waited = 0; waited <= timeoutMs; waited += 100)
            {
                screen = await Render();
                if (condition(screen))
                {
                    return screen;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("the screen did not " + what + ":\n" + screen);
        }
    }
}
