/*
 * A whole-number up/down field built in code: a text box in a bordered grid next to a column of
 * two arrow buttons. Value is the single source of truth: coercion keeps it within Minimum and
 * Maximum, and its change callback rewrites the text and raises ValueChanged. Typed text reaches
 * Value only through CommitText, which runs on losing focus or on Enter, and always rewrites the
 * box afterwards so the shown text matches the stored value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using IxnoRia.Ui;

namespace IxnoRia.Controls
{
    // Digits inside a bordered field with an up/down pair of borderless arrow buttons.
    internal sealed class NumericSpinner : UserControl
    {
        /// <summary>
        /// Default 0; every set goes through CoerceValue before OnValueChanged runs.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(int), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(0, OnValueChanged, CoerceValue));

        /// <summary>
        /// A change of either limit clamps Value into the new range.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(NumericSpinner), new PropertyMetadata(0, OnRangeChanged));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(NumericSpinner), new PropertyMetadata(100, OnRangeChanged));

        private readonly TextBox _text;
        /// <summary>
        /// True only while UpdateText is writing the box, so a change callback during that write
        /// does not start a second rewrite.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Raised on every accepted change, whether from typing, the arrows or code.
        /// </summary>
        public event EventHandler ValueChanged;

        public int Value { get { return (int)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public int Minimum { get { return (int)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public int Maximum { get { return (int)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }

        public NumericSpinner()
        {
            Height = 24.0;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The second column is fixed at 18 units for the arrows; the text takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18.0) });

            var border = new Border { BorderThickness = new Thickness(1.0), CornerRadius = new CornerRadius(3.0) };
            border.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "ButtonBorderBrush");

            _text = new TextBox
            {
                BorderThickness = new Thickness(0.0),
                Background = Brushes.Transparent,
                Padding = NumericSpinnerLayout.TextPadding,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            _text.SetResourceReference(Control.ForegroundProperty, "TextPrimaryBrush");
            _text.SetResourceReference(TextBoxBase.CaretBrushProperty, "InputCaretBrush");
            _text.PreviewTextInput += NumericTextInput;
            _text.LostKeyboardFocus += (sender, e) => CommitText();
            // Enter commits the typed value and clears keyboard focus.
            _text.KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Return)
                {
                    CommitText();
                    Keyboard.ClearFocus();
                }
            };
            Grid.SetColumn(_text, 0);

            var arrows = new Grid();
            arrows.RowDefinitions.Add(new RowDefinition());
            arrows.RowDefinitions.Add(new RowDefinition());
            // An 8×4 chevron pointing up; the next one points down.
            Button up = ArrowButton("M 0 4 L 4 0 L 8 4");
            Button down = ArrowButton("M 0 0 L 4 4 L 8 0");
            // At Maximum the increment is coerced back to Maximum, so nothing changes and no event
            // is raised; Minimum works the same for the down button.
            up.Click += (sender, e) => { Value++; };
            down.Click += (sender, e) => { Value--; };
            Grid.SetRow(up, 0);
            Grid.SetRow(down, 1);
            arrows.Children.Add(up);
            arrows.Children.Add(down);
            Grid.SetColumn(arrows, 1);

            grid.Children.Add(_text);
            grid.Children.Add(arrows);
            border.Child = grid;
            Content = border;
            // Shows the initial value, 0 by default, before anything is typed.
            UpdateText();
        }

        private static Button ArrowButton(string data)
        {
            var button = new Button();
            // The look (no border, no chrome) comes from the shared arrow button style.
            button.SetResourceReference(FrameworkElement.StyleProperty, "NumericSpinnerArrowButtonStyle");
            var glyph = new Path
            {
                Data = Geometry.Parse(data),
                StrokeThickness = 1.2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The glyph's stroke follows the Foreground of the button that contains it, so the
            // style's colours apply to the arrow.
            glyph.SetBinding(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
            });
            button.Content = glyph;
            return button;
        }

        private void NumericTextInput(object sender, TextCompositionEventArgs e)
        {
            int ignored;
            // Each typed piece must parse as an integer on its own, so digits get through while
            // letters, signs and separators are blocked.
            e.Handled = !int.TryParse(e.Text, out ignored);
        }

        /// <summary>
        /// Out-of-range input is clamped by coercion: with Maximum 100, typing 250 stores 100. If
        /// Value was already 100 no change callback fires, so the UpdateText call below is what
        /// replaces "250" with "100"; unparsable text is simply replaced by the current value.
        /// </summary>
        private void CommitText()
        {
            int typed;
            if (int.TryParse(_text.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out typed))
            {
                Value = typed;
            }
            UpdateText();
        }

        private void UpdateText()
        {
            // Guards calls made before the constructor has created the text box.
            if (_text == null)
            {
                return;
            }
            _updating = true;
            _text.Text = Value.ToString(CultureInfo.InvariantCulture);
            _updating = false;
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var spinner = (NumericSpinner)d;
            // Clamps into range: with 0 and 100, 150 becomes 100 and -5 becomes 0; if Minimum is
            // above Maximum, Minimum wins.
            return Math.Max(spinner.Minimum, Math.Min(spinner.Maximum, (int)value));
        }

        /// <summary>
        /// The shown value is set again, so CoerceValue clamps it into the new range, and a value
        /// that coercion held back earlier, such as an up click at Maximum, does not come back
        /// when the range widens.
        /// </summary>
        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var spinner = (NumericSpinner)d;
            spinner.Value = spinner.Value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var spinner = (NumericSpinner)d;
            if (!spinner._updating)
            {
                spinner.UpdateText();
            }
            if (spinner.ValueChanged != null)
            {
                spinner.ValueChanged(spinner, EventArgs.Empty);
            }
        }
    }
}
