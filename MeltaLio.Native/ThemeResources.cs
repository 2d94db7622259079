/*
 * Builds the brushes and the logo image behind App's theme resource keys from a handful of packed
 * colour constants. Solid wraps one constant in an immutable brush, and most factories are a
 * single Solid call, so several keys share a colour and change together when its constant changes.
 * StripeBrush and AppLogo build gradients from the same constants.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MeltaLio.Native;

/// <summary>
/// The factories of App's deferred theme resources, each named after the key App registers it
/// under, in the same order. The colours are those of the phone page (ReceiverPage): #0f1114
/// window, #14171b panel, #1c2026 raised surface, #262b33 border, #f2f4f7 text, #8b93a1 muted text
/// and the #23d1ae accent, with App's own #343B45 for the strongest surface and border.
/// </summary>
internal static class ThemeResources
{
    /// <summary>
    /// Values are packed as 0xAARRGGBB, the form Color.FromUInt32 and the brush constructor read;
    /// the leading FF byte makes each colour fully opaque.
    /// </summary>
    private const uint Window = 0xFF0F1114, Panel = 0xFF14171B, Raised = 0xFF1C2026, Hair = 0xFF262B33, Strong = 0xFF343B45;
    /// <summary>
    /// AccentSoft keeps the accent's colour, but its CC alpha byte (204 of 255) makes it about 80%
    /// opaque.
    /// </summary>
    private const uint Paper = 0xFFF2F4F7, Dim = 0xFF8B93A1, Accent = 0xFF23D1AE, AccentSoft = 0xCC23D1AE;

    /// <summary>
    /// An immutable brush cannot be changed after it is built, so a brush handed to several
    /// controls keeps its colour.
    /// </summary>
    private static ImmutableSolidColorBrush Solid(uint color) => new(color);

    /// <summary>
    /// The provider argument is never read; each call builds a new brush from a constant.
    /// </summary>
    internal static object WindowBg(IServiceProvider? _) => Solid(Window);
    internal static object PanelBg(IServiceProvider? _) => Solid(Panel);
    /// <summary>
    /// CardBg shares the panel colour with PanelBg, as HoverBg shares the raised one with
    /// SurfaceBg, so editing that constant moves both keys.
    /// </summary>
    internal static object CardBg(IServiceProvider? _) => Solid(Panel);
    internal static object SurfaceBg(IServiceProvider? _) => Solid(Raised);
    internal static object Surface2Bg(IServiceProvider? _) => Solid(Hair);
    internal static object Surface3Bg(IServiceProvider? _) => Solid(Strong);
    internal static object HoverBg(IServiceProvider? _) => Solid(Raised);
    internal static object BorderBg(IServiceProvider? _) => Solid(Hair);
    internal static object Border2Bg(IServiceProvider? _) => Solid(Strong);
    internal static object DividerBg(IServiceProvider? _) => Solid(Hair);
    internal static object TextBg(IServiceProvider? _) => Solid(Paper);
    internal static object TextMutedBg(IServiceProvider? _) => Solid(Dim);
    /// <summary>
    /// The 0x99 alpha byte (153 of 255) draws the muted text colour at 60% opacity; TextFaint2Bg
    /// below uses 0xCC, about 80%.
    /// </summary>
    internal static object TextFaintBg(IServiceProvider? _) => Solid(0x998B93A1);
    internal static object TextFaint2Bg(IServiceProvider? _) => Solid(0xCC8B93A1);
    internal static object TrackBg(IServiceProvider? _) => Solid(Hair);
    internal static object TrackHoverBg(IServiceProvider? _) => Solid(Strong);
    internal static object AccentBrush(IServiceProvider? _) => Solid(Accent);
    internal static object AccentSoftBrush(IServiceProvider? _) => Solid(AccentSoft);
    /// <summary>
    /// The tints lay the accent over what lies beneath at 0x24 (about 14%) and, in the strong one,
    /// 0x40 (about 25%) opacity.
    /// </summary>
    internal static object AccentTintBrush(IServiceProvider? _) => Solid(0x2423D1AE);
    internal static object AccentTintStrongBrush(IServiceProvider? _) => Solid(0x4023D1AE);
    /// <summary>
    /// Slider tracks reuse the hairline colour at rest and the strong one on hover and press, like
    /// TrackBg and TrackHoverBg.
    /// </summary>
    internal static object SliderTrackFill(IServiceProvider? _) => Solid(Hair);
    internal static object SliderTrackFillPointerOver(IServiceProvider? _) => Solid(Strong);
    internal static object SliderTrackFillPressed(IServiceProvider? _) => Solid(Strong);
    internal static object SliderTrackValueFill(IServiceProvider? _) => Solid(Accent);
    /// <summary>
    /// On hover the value fill and the thumb turn to the 80% accent, and they go back to the full
    /// accent while pressed.
    /// </summary>
    internal static object SliderTrackValueFillPointerOver(IServiceProvider? _) => Solid(AccentSoft);
    internal static object SliderTrackValueFillPressed(IServiceProvider? _) => Solid(Accent);
    internal static object SliderThumbBackground(IServiceProvider? _) => Solid(Accent);
    internal static object SliderThumbBackgroundPointerOver(IServiceProvider? _) => Solid(AccentSoft);
    internal static object SliderThumbBackgroundPressed(IServiceProvider? _) => Solid(Accent);

    /// <summary>Diagonal stripes of the raised surface and the panel, 8 px apart.</summary>
    internal static object StripeBrush(IServiceProvider? _) => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
        EndPoint = new RelativePoint(8, 8, RelativeUnit.Absolute),
        SpreadMethod = GradientSpreadMethod.Repeat,
        GradientStops =
        {
            new GradientStop(Color.FromUInt32(Raised), 0), new GradientStop(Color.FromUInt32(Raised), 0.5),
            new GradientStop(Color.FromUInt32(Panel), 0.5), new GradientStop(Color.FromUInt32(Panel), 1),
        },
    };

    /// <summary>The phone page's logo, a rounded square with the green-to-accent gradient.</summary>
    internal static object AppLogo(IServiceProvider? _) => new DrawingImage(new GeometryDrawing
    {
        Geometry = new RectangleGeometry(new Rect(0, 0, 34, 34), 9, 9),
        Brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromUInt32(0xFF7CF55A), 0), new GradientStop(Color.FromUInt32(Accent), 1) },
        },
    });
}
