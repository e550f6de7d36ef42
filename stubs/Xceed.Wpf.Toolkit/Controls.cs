// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit): IntegerUpDown and BusyIndicator, with the members the agent programs use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Primitives;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.Primitives")]

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>A control whose template holds a TextBox (PART_TextBox) bound to <see cref="Text"/>.</summary>
    public abstract class InputBase : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InputBase),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((InputBase)d).OnTextChanged((string)e.OldValue, (string)e.NewValue)));

        protected InputBase()
        {
            var box = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBox), "PART_TextBox");
            box.SetBinding(System.Windows.Controls.TextBox.TextProperty, new Binding("Text") { RelativeSource = RelativeSource.TemplatedParent, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            Template = new ControlTemplate(GetType()) { VisualTree = box };
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        protected System.Windows.Controls.TextBox TextBox { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            TextBox = GetTemplateChild("PART_TextBox") as System.Windows.Controls.TextBox;
        }

        protected virtual void OnTextChanged(string oldValue, string newValue)
        {
        }
    }

    /// <summary>Keeps <see cref="Value"/> and the text in step, within Minimum..Maximum.</summary>
    public abstract class UpDownBase<T> : InputBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).OnValueChanged((T)e.NewValue)));

        private bool _syncing;

        public T Value
        {
            get => (T)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        protected abstract T ConvertTextToValue(string text);

        protected override void OnTextChanged(string oldValue, string newValue)
        {
            if (_syncing) return;
            _syncing = true;
            try { Value = ConvertTextToValue(newValue); }
            finally { _syncing = false; }
        }

        private void OnValueChanged(T value)
        {
            if (_syncing) return;
            _syncing = true;
            try { Text = Convert.ToString(value, CultureInfo.CurrentCulture); }
            finally { _syncing = false; }
        }
    }
}

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Unlike the toolkit's IntegerUpDown, this one has no spinner buttons and no Increment step,
    /// so the value changes only through typed text or code.
    /// </summary>
    public class IntegerUpDown : UpDownBase<int?>
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(int?), typeof(IntegerUpDown), new FrameworkPropertyMetadata(int.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(int?), typeof(IntegerUpDown), new FrameworkPropertyMetadata(int.MaxValue));

        public int? Minimum
        {
            get => (int?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public int? Maximum
        {
            get => (int?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        protected override int? ConvertTextToValue(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var number)) return null;
            if (number < Minimum) return Minimum;
            if (number > Maximum) return Maximum;
            return number;
        }
    }

    /// <summary>Shows its content, and over it <see cref="BusyContent"/> while <see cref="IsBusy"/> is set.</summary>
    public class BusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator), new FrameworkPropertyMetadata(false));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(BusyIndicator), new FrameworkPropertyMetadata("Please wait..."));
        public static readonly DependencyProperty BusyContentTemplateProperty = DependencyProperty.Register("BusyContentTemplate", typeof(DataTemplate), typeof(BusyIndicator));

        public BusyIndicator()
        {
            // The busy layer here is only BusyContent centred over the disabled content. The
            // toolkit's BusyIndicator template also draws an overlay and a progress bar, and it
            // shows the busy layer only after its DisplayAfter delay, while this stub shows it as
            // soon as IsBusy is set.
            var grid = new FrameworkElementFactory(typeof(Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetBinding(IsEnabledProperty, new Binding("IsBusy") { RelativeSource = RelativeSource.TemplatedParent, Converter = new InverseConverter() });
            grid.AppendChild(content);
            var busy = new FrameworkElementFactory(typeof(ContentPresenter));
            busy.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            busy.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            busy.SetBinding(ContentPresenter.ContentProperty, new Binding("BusyContent") { RelativeSource = RelativeSource.TemplatedParent });
            busy.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding("BusyContentTemplate") { RelativeSource = RelativeSource.TemplatedParent });
            busy.SetBinding(VisibilityProperty, new Binding("IsBusy") { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            grid.AppendChild(busy);
            Template = new ControlTemplate(typeof(BusyIndicator)) { VisualTree = grid };
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public object BusyContent
        {
            get => GetValue(BusyContentProperty);
            set => SetValue(BusyContentProperty, value);
        }

        public DataTemplate BusyContentTemplate
        {
            get => (DataTemplate)GetValue(BusyContentTemplateProperty);
            set => SetValue(BusyContentTemplateProperty, value);
        }

        private sealed class InverseConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(bool)value;
        }
    }
}
