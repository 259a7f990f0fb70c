using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Input;

namespace Zalvidor.Desktop.Ui;

/// <summary>A box for one number between a least and a greatest value, stepped by the arrow keys
/// and the wheel. Numbers are written and read with '.' as the decimal point, as settings store them.</summary>
public sealed class NumberBox : NumericUpDown
{
    readonly double min, max;
    readonly bool integer;
    double? said;

    public NumberBox(double min, double max, double step, string? placeholder = null, bool integer = false)
    {
        (this.min, this.max, this.integer) = (min, max, integer);
        Minimum = Dec(min);
        Maximum = Dec(max);
        Increment = Dec(step);
        PlaceholderText = placeholder;
        NumberFormat = CultureInfo.InvariantCulture.NumberFormat;
        FormatString = integer ? "0" : "";
        // The theme's two up/down buttons take 68 px, which left the callers' widths no room for the number.
        ShowButtonSpinner = false;
    }

    protected override Type StyleKeyOverride => typeof(NumericUpDown);

    /// <summary>Where the spinner starts from when the box is empty (else the least value).</summary>
    public double? EmptyStart { get; set; }

    /// <summary>Every change of the text, typed or set.</summary>
    public event EventHandler? TextChanged;

    /// <summary>A value the user has settled on: Enter, leaving the box, or a spin. Fires once per value.</summary>
    public event Action? Committed;

    /// <summary>The number typed, kept within the box's range; null when the box holds none. A box
    /// not yet shown (a scripted dialog) has no text yet: its value is the number.</summary>
    public double? Number
    {
        get => (IsInitialized ? Parse(Text) : (double?)Value) is { } v ? Math.Clamp(integer ? Math.Round(v) : v, min, max) : null;
        set { Value = value is { } v ? Dec(v) : null; said = Number; }
    }

    /// <summary>Shows a value without counting it as the user's, and leaves a box being typed in alone.</summary>
    public void Show(double? v) { if (!IsKeyboardFocusWithin) Number = v; }

    /// <summary>A number in invariant form, or null for anything else (blank included).</summary>
    public static double? Parse(string? s) =>
        double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;

    static decimal Dec(double v) => (decimal)Math.Clamp(v, -7.9e27, 7.9e27);

    void Commit()
    {
        if (Number == said) return;
        said = Number;
        Committed?.Invoke();
    }

    protected override void OnTextChanged(string? oldText, string? newText)
    {
        base.OnTextChanged(oldText, newText);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnSpin(SpinEventArgs e)
    {
        var step = (double)Increment * (e.Direction == SpinDirection.Increase ? 1 : -1);
        if (Value is null && EmptyStart is { } s) Value = Dec(Math.Clamp(s + step, min, max));
        else base.OnSpin(e);
        Commit();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Enter) Commit();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        Commit();
    }
}
