using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ObroVel.Launcher;

/// The progress bar: Value from 0 to 1, a moving bar while Indeterminate, and the value as a whole
/// percent in Counter.
public sealed class Gauge : ProgressBar {
    protected override Type StyleKeyOverride => typeof(ProgressBar);

    TextBlock? _counter;

    public Gauge() {
        Minimum = 0;
        Maximum = 1;
        MinHeight = Height = 6;
        CornerRadius = new CornerRadius(1);
        Foreground = Brand.LampAmberBrush;
        Background = new ImmutableSolidColorBrush(Color.Parse("#262D36"));
    }

    public bool Indeterminate { get => IsIndeterminate; set => IsIndeterminate = value; }

    public TextBlock? Counter { get => _counter; set { _counter = value; ShowValue(); } }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        if (change.Property == ValueProperty) ShowValue();
    }

    void ShowValue() {
        if (_counter != null) _counter.Text = $"{(int)Math.Round(Value * 100)}%";
    }
}
