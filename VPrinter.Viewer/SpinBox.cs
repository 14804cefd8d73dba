/*
 * Builds a numeric input in code: a text box bound two-way to the Value dependency property, and
 * two repeat buttons that add or subtract Step. Every write to Value, whether from typing,
 * stepping or an outer binding, passes through Coerce, which keeps it finite and within
 * Minimum..Maximum. Typed text reaches Value on focus loss or Enter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace VPrinter.Viewer;

/// <summary>A numeric field with a vertical stepper. The up/down buttons step by
/// <see cref="Step"/>; Enter commits a typed value.</summary>
public sealed class SpinBox : UserControl
{
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Binds two-way by default so an outer binding receives stepped or typed values.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(SpinBox),
        new FrameworkPropertyMetadata(
            0.0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            null, Coerce));

    /// <summary>Clamps and sanitises on the way in: a NaN/Infinity or non-number
    /// becomes 0 (Clamp would return NaN unchanged).</summary>
    private static object? Coerce(DependencyObject d, object? value)
    {
        var s = (SpinBox)d;
        double v = value is double x && double.IsFinite(x) ? x : 0;
        // Example with Minimum 0 and Maximum 10: 12 becomes 10 and NaN becomes 0. Math.Clamp
        // throws if Minimum exceeds Maximum.
        return Math.Clamp(v, s.Minimum, s.Maximum);
    }

    /// <summary>
    /// These are plain properties read only in Coerce, so changing them applies from the next write
    /// to Value.
    /// </summary>
    public double Minimum { get; set; } = double.MinValue;
    public double Maximum { get; set; } = double.MaxValue;
    public double Step { get; set; } = 1;

    public SpinBox()
    {
        var text = new TextBox
        {
            TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center,
            MinWidth = 40,
        };
        // With "0.#" and invariant culture, 2.26 shows as "2.3", and typed text must use '.' as
        // the decimal point.
        text.SetBinding(TextBox.TextProperty, new Binding(nameof(Value))
        {
            Source = this, Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
            StringFormat = "0.#", ConverterCulture = CultureInfo.InvariantCulture,
        });
        text.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                text.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        };

        // Not focusable, so clicking a button leaves the text box's focus unchanged.
        static RepeatButton Arrow(string glyph) => new()
        {
            Content = glyph, FontSize = 7, Width = 16, Height = 11, Padding = new Thickness(0),
            Focusable = false,
        };

        var up = Arrow("▲");
        var down = Arrow("▼");
        // Holding a button repeats the click, and each step is clamped by Coerce.
        up.Click += (_, _) => Value += Step;
        down.Click += (_, _) => Value -= Step;

        var buttons = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(up);
        buttons.Children.Add(down);

        var layout = new DockPanel();
        // The buttons are added first and docked right, so the text box, as the last child, fills
        // the remaining width.
        DockPanel.SetDock(buttons, Dock.Right);
        layout.Children.Add(buttons);
        layout.Children.Add(text);
        Content = layout;
    }
}
