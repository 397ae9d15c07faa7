// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call. There is no layout or rendering; a control keeps the
// values set on it.
using System;
using System.Collections.Generic;
using System.Drawing;
using Torlerel.Core.Resources;
using Torlerel.Core.Styles;
using Torlerel.DependencyModel;

namespace Torlerel.Controls
{
    [Flags]
    public enum AnchorStyles
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 4,
        Right = 8,
    }

    public class Control : IDependencyObject
    {
        public static readonly DependencyProperty TextProperty = new DependencyProperty("Text", string.Empty);
        public static readonly DependencyProperty BackColorProperty = new DependencyProperty("BackColor", Color.Empty);
        public static readonly DependencyProperty LocationProperty = new DependencyProperty("Location", Point.Empty);
        public static readonly DependencyProperty SizeProperty = new DependencyProperty("Size", Size.Empty);
        public static readonly DependencyProperty BoundsProperty = new DependencyProperty("Bounds", Rectangle.Empty);
        public static readonly DependencyProperty PaddingProperty = new DependencyProperty("Padding", default(Padding));
        public static readonly DependencyProperty EnabledProperty = new DependencyProperty("Enabled", true);
        public static readonly DependencyProperty AnchorProperty = new DependencyProperty("Anchor", AnchorStyles.None);
        public static readonly DependencyProperty TagProperty = new DependencyProperty("Tag");
        public static readonly DependencyProperty StyleProperty = new DependencyProperty("Style");

        private readonly Dictionary<DependencyProperty, object?> _values = new Dictionary<DependencyProperty, object?>();

        public event EventHandler? Click;

        public List<Control> Controls { get; } = new List<Control>();

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        /// <summary>The values set on this control, attached ones included, in the order they were first set.</summary>
        public IReadOnlyDictionary<DependencyProperty, object?> Values
        {
            get { return _values; }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty)!; }
            set { SetValue(TextProperty, value); }
        }

        public Color BackColor
        {
            get { return (Color)GetValue(BackColorProperty)!; }
            set { SetValue(BackColorProperty, value); }
        }

        public Point Location
        {
            get { return (Point)GetValue(LocationProperty)!; }
            set { SetValue(LocationProperty, value); }
        }

        public Size Size
        {
            get { return (Size)GetValue(SizeProperty)!; }
            set { SetValue(SizeProperty, value); }
        }

        public Rectangle Bounds
        {
            get { return (Rectangle)GetValue(BoundsProperty)!; }
            set { SetValue(BoundsProperty, value); }
        }

        public Padding Padding
        {
            get { return (Padding)GetValue(PaddingProperty)!; }
            set { SetValue(PaddingProperty, value); }
        }

        public bool Enabled
        {
            get { return (bool)GetValue(EnabledProperty)!; }
            set { SetValue(EnabledProperty, value); }
        }

        public AnchorStyles Anchor
        {
            get { return (AnchorStyles)GetValue(AnchorProperty)!; }
            set { SetValue(AnchorProperty, value); }
        }

        public object? Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        public Style? Style
        {
            get { return (Style?)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        public void SetValue(DependencyProperty property, object? value)
        {
            _values[property] = value;
        }

        public object? GetValue(DependencyProperty property)
        {
            return _values.TryGetValue(property, out var value) ? value : property.DefaultValue;
        }

        public void SuspendLayout()
        {
            // No layout engine in the stand-in.
        }

        public void ResumeLayout(bool performLayout)
        {
        }

        protected void OnClick(EventArgs e)
        {
            Click?.Invoke(this, e);
        }
    }

    public class Window : Control
    {
    }

    public class Panel : Control
    {
    }

    public class GridPanel : Panel
    {
        public static readonly DependencyProperty RowProperty = new DependencyProperty("GridPanel.Row", 0);

        public static int GetRow(IDependencyObject target)
        {
            return (int)target.GetValue(RowProperty)!;
        }
    }

    public class Label : Control
    {
    }

    public class Button : Control
    {
        public void PerformClick()
        {
            OnClick(EventArgs.Empty);
        }
    }

    public class Slider : Control
    {
        public static readonly DependencyProperty ValueProperty = new DependencyProperty("Value", 0d);
        public static readonly DependencyProperty MinimumProperty = new DependencyProperty("Minimum");
        public static readonly DependencyProperty MaximumProperty = new DependencyProperty("Maximum", 100L);
        public static readonly DependencyProperty SmallChangeProperty = new DependencyProperty("SmallChange", 1f);
        public static readonly DependencyProperty LargeChangeProperty = new DependencyProperty("LargeChange", 10m);

        public double Value
        {
            get { return (double)GetValue(ValueProperty)!; }
            set { SetValue(ValueProperty, value); }
        }

        public int? Minimum
        {
            get { return (int?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public long Maximum
        {
            get { return (long)GetValue(MaximumProperty)!; }
            set { SetValue(MaximumProperty, value); }
        }

        public float SmallChange
        {
            get { return (float)GetValue(SmallChangeProperty)!; }
            set { SetValue(SmallChangeProperty, value); }
        }

        public decimal LargeChange
        {
            get { return (decimal)GetValue(LargeChangeProperty)!; }
            set { SetValue(LargeChangeProperty, value); }
        }
    }

    public class WebView : Control
    {
        private readonly List<object> _scriptableObjects = new List<object>();

        /// <summary>Exposes an object to the page; its methods are called through ScriptableTypeRegistry.</summary>
        public void RegisterScriptableObject<T>(T target)
        {
            _scriptableObjects.Add(target!);
        }
    }
}
