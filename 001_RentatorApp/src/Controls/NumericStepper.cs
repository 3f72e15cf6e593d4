/*
 * A numeric text box with + and − buttons, built in code, whose Value binds two-way by default.
 * Text that parses (invariant culture first, then current culture) is pushed to Value on each
 * edit, clamped to the Minimum–Maximum range; the buttons and the Up/Down keys move the value by
 * Step. While the editor has keyboard focus, outside changes to Value do not rewrite the text, so
 * typing is not disturbed. On focus loss the text is committed and reformatted with FormatString.
 * One flag marks editing; another stops the text handler from reacting to the control's own
 * writes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CultureInfo = System.Globalization.CultureInfo;

namespace Rentator.App.Controls;

public sealed class NumericStepper : Grid
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(double),
            typeof(NumericStepper),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    /// <summary>
    /// Minimum and Maximum have no change callbacks, so new bounds take effect only at the next
    /// edit, step or text refresh; Value itself is never coerced.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericStepper), new PropertyMetadata(0d));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericStepper), new PropertyMetadata(1d));

    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(double), typeof(NumericStepper), new PropertyMetadata(0.1d));

    public static readonly DependencyProperty FormatStringProperty =
        DependencyProperty.Register(nameof(FormatString), typeof(string), typeof(NumericStepper), new PropertyMetadata("0.##", OnFormatStringChanged));

    private readonly TextBox _editor;
    /// <summary>
    /// Set from keyboard focus until a commit or a step; while set, OnValueChanged leaves the text
    /// alone.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Set while RefreshText writes Text, so OnEditorTextChanged does not parse the control's own
    /// output back into Value.
    /// </summary>
    private bool _isUpdatingText;

    public NumericStepper()
    {
        MinHeight = 30;

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        // Brushes are looked up by resource key, so a change to those resources also restyles the
        // control.
        border.SetResourceReference(Border.BackgroundProperty, "PanelAltBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });

        _editor = new TextBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 4, 4, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(_editor, "Numeric value");
        _editor.GotKeyboardFocus += (_, _) => _isEditing = true;
        _editor.LostKeyboardFocus += (_, _) => CommitText();
        _editor.TextChanged += OnEditorTextChanged;
        _editor.PreviewKeyDown += OnEditorPreviewKeyDown;
        content.Children.Add(_editor);

        var stepButtons = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0)
        };
        stepButtons.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");

        var stepButtonGrid = new Grid();
        stepButtonGrid.RowDefinitions.Add(new RowDefinition());
        stepButtonGrid.RowDefinitions.Add(new RowDefinition());
        stepButtonGrid.Children.Add(CreateStepButton("+", 1, "Increase by step", 0));
        stepButtonGrid.Children.Add(CreateStepButton("-", -1, "Decrease by step", 1));
        stepButtons.Child = stepButtonGrid;
        SetColumn(stepButtons, 1);
        content.Children.Add(stepButtons);

        border.Child = content;
        Children.Add(border);
        // Shows the default value at once, because no property callback fires for defaults.
        RefreshText();
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Step
    {
        get => (double)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public string FormatString
    {
        get => (string)GetValue(FormatStringProperty);
        set => SetValue(FormatStringProperty, value);
    }

    private static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is NumericStepper stepper && !stepper._isEditing)
        {
            stepper.RefreshText();
        }
    }

    private static void OnFormatStringChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        if (dependencyObject is NumericStepper stepper)
        {
            stepper.RefreshText();
        }
    }

    private Button CreateStepButton(string content, int direction, string toolTip, int row)
    {
        var button = new Button
        {
            Content = content,
            ToolTip = toolTip,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold
        };
        button.Click += (_, _) => Adjust(direction);
        AutomationProperties.SetName(button, toolTip);
        SetRow(button, row);
        return button;
    }

    private void OnEditorTextChanged(object sender, TextChangedEventArgs args)
    {
        // Partial input such as "-" or an empty box does not parse and leaves Value unchanged.
        if (_isUpdatingText || !TryParse(_editor.Text, out var parsed))
        {
            return;
        }

        // SetCurrentValue keeps any binding on Value. Example: with range 0–1, typing "5" sets
        // Value to 1 while the text stays "5" until commit.
        SetCurrentValue(ValueProperty, Clamp(parsed));
    }

    private void OnEditorPreviewKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Up)
        {
            Adjust(1);
            args.Handled = true;
        }
        else if (args.Key == Key.Down)
        {
            Adjust(-1);
            args.Handled = true;
        }
    }

    private void Adjust(int direction)
    {
        // Pending text is applied first, so the step starts from what the user sees.
        if (TryParse(_editor.Text, out var parsed))
        {
            SetCurrentValue(ValueProperty, Clamp(parsed));
        }

        // The sign of Step is ignored and its size is at least 0.0001, so a zero Step still moves.
        var step = Math.Max(0.0001, Math.Abs(Step));
        // Rounding to 6 places removes drift: 0.2 + 0.1 gives 0.30000000000000004, stored as 0.3.
        SetCurrentValue(ValueProperty, Clamp(Math.Round(Value + (direction * step), 6)));
        // OnValueChanged skipped the text while editing, so it is refreshed here; focusing and
        // selecting all lets the next keystroke replace it.
        _isEditing = false;
        RefreshText();
        _editor.Focus();
        _editor.SelectAll();
    }

    private void CommitText()
    {
        if (TryParse(_editor.Text, out var parsed))
        {
            SetCurrentValue(ValueProperty, Clamp(parsed));
        }

        _isEditing = false;
        RefreshText();
    }

    private double Clamp(double value)
    {
        // Swapped bounds are accepted: Minimum 5 and Maximum 1 clamp to [1, 5], where Math.Clamp
        // would throw.
        var min = Math.Min(Minimum, Maximum);
        var max = Math.Max(Minimum, Maximum);
        return Math.Clamp(value, min, max);
    }

    private void RefreshText()
    {
        if (_editor is null)
        {
            return;
        }

        _isUpdatingText = true;
        // Shows the clamped value even when Value lies outside the range; with the default "0.##",
        // 0.3333 shows as "0.33".
        _editor.Text = Clamp(Value).ToString(FormatString, CultureInfo.InvariantCulture);
        _isUpdatingText = false;
    }

    private static bool TryParse(string text, out double value)
    {
        text = text?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            value = 0;
            return false;
        }

        // NumberStyles.Float allows no group separators, so "1,5" fails under invariant culture
        // and falls back to the current culture, giving 1.5 where comma is the decimal separator.
        return double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }
}
