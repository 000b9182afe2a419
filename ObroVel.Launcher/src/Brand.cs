using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

namespace ObroVel.Launcher;

/// The product's look, shared by every window: colours, the display font, the frame with the
/// product name, and the styled text, buttons and fields.
static class Brand {
    /// The display face, with fallbacks down to what any desktop has; no font files ship.
    public static readonly FontFamily Display = new("Bahnschrift, Segoe UI, DejaVu Sans Condensed, DejaVu Sans, sans-serif");

    // One shared instance each: SetupWindow tells an error by comparing Foreground with Danger.
    public static readonly IBrush Readout = new ImmutableSolidColorBrush(Color.Parse("#E9EEF3"));
    public static readonly IBrush Muted = new ImmutableSolidColorBrush(Color.Parse("#8C98A6"));
    public static readonly IBrush Danger = new ImmutableSolidColorBrush(Color.Parse("#FF5F52"));
    public static readonly IBrush Ice = new ImmutableSolidColorBrush(Color.Parse("#A8D8F4"));
    public static readonly IBrush LampAmberBrush = new ImmutableSolidColorBrush(Color.Parse("#FFB12E"));
    static readonly IBrush Night = new ImmutableSolidColorBrush(Color.Parse("#12161B"));
    static readonly IBrush Well = new ImmutableSolidColorBrush(Color.Parse("#0B0E12"));
    static readonly IBrush Line = new ImmutableSolidColorBrush(Color.Parse("#2C3540"));

    public static void Init(Window window) {
        window.Title = "ObroVel";
        window.Width = 780;
        window.Height = 380;
        window.CanResize = false;
        window.Background = Night;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// The window's frame: the product name and tagline above, the window's own content at the foot.
    public static Control Frame(Control content) {
        var header = new StackPanel {
            Children = {
                new TextBlock { Text = "OBROVEL", FontFamily = Display, FontSize = 46, FontWeight = FontWeight.Bold,
                                LetterSpacing = 8, Foreground = Readout },
                new TextBlock { Text = Strings.Tagline, FontSize = 12, FontWeight = FontWeight.SemiBold,
                                LetterSpacing = 4, Foreground = LampAmberBrush, Margin = new Thickness(2, 0, 0, 0) },
            },
        };
        var rule = new Border { Height = 1, Background = Line, Margin = new Thickness(0, 14, 0, 0) };
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        layout.Children.AddRange([header, rule, content]);
        Grid.SetRow(rule, 1);
        Grid.SetRow(content, 3);
        return new Border { Padding = new Thickness(30, 22, 30, 22), Child = layout };
    }

    public static TextBlock Heading(string text) =>
        new() { Text = text, FontFamily = Display, FontSize = 22, FontWeight = FontWeight.Bold, LetterSpacing = 1.5,
                Foreground = Readout, Margin = new Thickness(0, 0, 0, 2) };

    public static TextBlock Tag(string text) =>
        new() { Text = text, FontSize = 11, LetterSpacing = 0.5, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };

    /// A button that reads as a link.
    public static Button Link(string text) {
        var link = new Button { Content = text, FontSize = 12, Padding = new Thickness(0), Background = Brushes.Transparent,
                                BorderThickness = new Thickness(0), Foreground = Ice, Cursor = new Cursor(StandardCursorType.Hand),
                                VerticalAlignment = VerticalAlignment.Center };
        Look(link, Brushes.Transparent, Readout, Brushes.Transparent);
        return link;
    }

    public static void Primary(Button button, string text) {
        button.Content = text;
        button.FontFamily = Display;
        button.FontSize = 17;
        button.FontWeight = FontWeight.Bold;
        button.MinWidth = 150;
        button.Padding = new Thickness(24, 11);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Background = LampAmberBrush;
        button.Foreground = Night;
        Look(button, new ImmutableSolidColorBrush(Color.Parse("#FFC65E")), Night, new ImmutableSolidColorBrush(Color.Parse("#4A3F2C")));
    }

    public static void Secondary(Button button, string text) {
        button.Content = text;
        button.FontSize = 13;
        button.Padding = new Thickness(16, 9);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.Background = Brushes.Transparent;
        button.Foreground = Readout;
        button.BorderBrush = Line;
        button.BorderThickness = new Thickness(1);
        Look(button, Line, Readout, Brushes.Transparent);
    }

    // The Fluent theme takes a button's hover and disabled colours from these resources.
    static void Look(Button button, IBrush hover, IBrush hoverText, IBrush disabled) {
        button.Resources["ButtonBackgroundPointerOver"] = hover;
        button.Resources["ButtonForegroundPointerOver"] = hoverText;
        button.Resources["ButtonBackgroundPressed"] = hover;
        button.Resources["ButtonForegroundPressed"] = hoverText;
        button.Resources["ButtonBackgroundDisabled"] = disabled;
        button.Resources["ButtonForegroundDisabled"] = Muted;
    }

    public static CheckBox Check(string text, bool value) =>
        new() { Content = text, IsChecked = value, FontSize = 13, Foreground = Readout };

    public static void Field(TextBox box) {
        box.Background = Well;
        box.Foreground = Readout;
        box.BorderBrush = Line;
    }

    /// When OBROVEL_CAPTURE names a file: once the window is laid out and rendered, writes it there
    /// as a PNG and shuts down. Otherwise returns at once.
    public static async Task CaptureIfRequestedAsync(Window window, Action shutdown) {
        if (Environment.GetEnvironmentVariable("OBROVEL_CAPTURE") is not { Length: > 0 } file) return;
        // A few frames, so that a state change such as the gauge leaving its moving bar has settled.
        for (int i = 0; i < 10; i++) {
            var frame = new TaskCompletionSource();
            window.RequestAnimationFrame(_ => frame.TrySetResult());
            await frame.Task;
        }
        var scale = window.RenderScaling;
        using (var bitmap = new RenderTargetBitmap(PixelSize.FromSize(window.ClientSize, scale), new Vector(96 * scale, 96 * scale))) {
            bitmap.Render(window);
            bitmap.Save(file);
        }
        shutdown();
    }
}
