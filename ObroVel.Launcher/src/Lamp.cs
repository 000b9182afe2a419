using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace ObroVel.Launcher;

/// A small round status light that blinks while Blink is true.
public sealed class Lamp : Border {
    public enum State { Amber, Green, Red }

    static readonly IBrush GreenBrush = new ImmutableSolidColorBrush(Color.Parse("#5BD17A"));
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(550) };
    State _lit;

    public Lamp() {
        Width = Height = 12;
        CornerRadius = new CornerRadius(6);
        VerticalAlignment = VerticalAlignment.Center;
        Lit = State.Amber;
        _timer.Tick += (_, _) => Opacity = Opacity < 1 ? 1 : 0.25;
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public State Lit {
        get => _lit;
        set { _lit = value; Background = value switch { State.Green => GreenBrush, State.Red => Brand.Danger, _ => Brand.LampAmberBrush }; }
    }

    public bool Blink {
        get => _timer.IsEnabled;
        set { _timer.IsEnabled = value; if (!value) Opacity = 1; }
    }
}
