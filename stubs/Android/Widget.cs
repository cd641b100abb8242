// Stand-in for Android's views as the dialogs build them: Android.Views (View, ViewGroup,
// GravityFlags), Android.Widget (TextView, EditText, ProgressBar, LinearLayout), Android.Text
// (InputTypes), and the Android.Graphics namespace. Views hold what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Text;
using Android.Views;

namespace Android.Views
{
    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        internal virtual IEnumerable<View> SelfAndDescendants()
        {
            yield return this;
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public virtual void AddView(View child)
        {
            children.Add(child);
        }

        internal override IEnumerable<View> SelfAndDescendants()
        {
            yield return this;
            foreach (View child in children)
            {
                foreach (View view in child.SelfAndDescendants())
                {
                    yield return view;
                }
            }
        }
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        Left = 3,
        Right = 5,
        CenterVertical = 16,
        Center = 17,
        Top = 48,
        Bottom = 80
    }
}

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; } = string.Empty;

        public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Left;
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public InputTypes InputType { get; set; } = InputTypes.ClassText | InputTypes.TextFlagMultiLine;
    }

    /// <summary>
    /// Created as Android's default: an indeterminate spinner.
    /// </summary>
    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 1,
        ClassNumber = 2,
        TextVariationUri = 16,
        TextFlagMultiLine = 131072
    }
}

namespace Android.Graphics
{
    /// <summary>
    /// The code only imports this namespace (using Android.Graphics); a namespace exists only with
    /// a type in it, and an internal one cannot clash with the importer's own names.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
