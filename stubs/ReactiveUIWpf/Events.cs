// Stand-in for ReactiveUI.Events.WPF, which is not served here: a control's routed events as
// observables, for the events the views subscribe to.
using System;
using System.Reactive.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows
{
    public static class EventExtensions
    {
        public static UIElementEvents Events(this UIElement item)
        {
            return new UIElementEvents(item);
        }

        public static ToggleButtonEvents Events(this ToggleButton item)
        {
            return new ToggleButtonEvents(item);
        }
    }

    /// <summary>
    /// The events of an element.
    /// </summary>
    public class UIElementEvents
    {
        private readonly UIElement _item;

        public UIElementEvents(UIElement item)
        {
            _item = item;
        }

        public IObservable<KeyEventArgs> KeyUp =>
            Observable.FromEvent<KeyEventHandler, KeyEventArgs>(h => (sender, e) => h(e), h => _item.KeyUp += h, h => _item.KeyUp -= h);

        public IObservable<RoutedEventArgs> LostFocus =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(h => (sender, e) => h(e), h => _item.LostFocus += h, h => _item.LostFocus -= h);

        public IObservable<MouseButtonEventArgs> PreviewMouseUp =>
            Observable.FromEvent<MouseButtonEventHandler, MouseButtonEventArgs>(h => (sender, e) => h(e), h => _item.PreviewMouseUp += h, h => _item.PreviewMouseUp -= h);
    }

    /// <summary>
    /// The events of a toggle button, such as a check box.
    /// </summary>
    public class ToggleButtonEvents : UIElementEvents
    {
        private readonly ToggleButton _item;

        public ToggleButtonEvents(ToggleButton item)
            : base(item)
        {
            _item = item;
        }

        public IObservable<RoutedEventArgs> Checked =>
            Observable.FromEvent<RoutedEventHandler, RoutedEventArgs>(h => (sender, e) => h(e), h => _item.Checked += h, h => _item.Checked -= h);
    }
}
