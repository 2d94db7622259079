using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace MeltaLio.Native;

/// <summary>
/// The factories of App's deferred theme resources, one for each key App registers, in the same
/// order. The colours are those of the phone page (ReceiverPage): #0f1114 window, #14171b panel,
/// #1c2026 raised surface, #262b33 border, #f2f4f7 text, #8b93a1 muted text and the #23d1ae accent,
/// with App's own #343B45 for the strongest surface and border.
/// </summary>
internal static class XamlClosure_1
{
    private const uint Window = 0xFF0F1114, Panel = 0xFF14171B, Raised = 0xFF1C2026, Hair = 0xFF262B33, Strong = 0xFF343B45;
    private const uint Paper = 0xFFF2F4F7, Dim = 0xFF8B93A1, Accent = 0xFF23D1AE, AccentSoft = 0xCC23D1AE;

    private static ImmutableSolidColorBrush Solid(uint color) => new(color);

    internal static object Build_1(IServiceProvider? _) => Solid(Window);          // WindowBg
    internal static object Build_2(IServiceProvider? _) => Solid(Panel);           // PanelBg
    internal static object Build_3(IServiceProvider? _) => Solid(Panel);           // CardBg
    internal static object Build_4(IServiceProvider? _) => Solid(Raised);          // SurfaceBg
    internal static object Build_5(IServiceProvider? _) => Solid(Hair);            // Surface2Bg
    internal static object Build_6(IServiceProvider? _) => Solid(Strong);          // Surface3Bg
    internal static object Build_7(IServiceProvider? _) => Solid(Raised);          // HoverBg
    internal static object Build_8(IServiceProvider? _) => Solid(Hair);            // BorderBg
    internal static object Build_9(IServiceProvider? _) => Solid(Strong);          // Border2Bg
    internal static object Build_10(IServiceProvider? _) => Solid(Hair);           // DividerBg
    internal static object Build_11(IServiceProvider? _) => Solid(Paper);          // TextBg
    internal static object Build_12(IServiceProvider? _) => Solid(Dim);            // TextMutedBg
    internal static object Build_13(IServiceProvider? _) => Solid(0x998B93A1);     // TextFaintBg
    internal static object Build_14(IServiceProvider? _) => Solid(0xCC8B93A1);     // TextFaint2Bg
    internal static object Build_15(IServiceProvider? _) => Solid(Hair);           // TrackBg
    internal static object Build_16(IServiceProvider? _) => Solid(Strong);         // TrackHoverBg
    internal static object Build_17(IServiceProvider? _) => Solid(Accent);         // AccentBrush
    internal static object Build_18(IServiceProvider? _) => Solid(AccentSoft);     // AccentSoftBrush
    internal static object Build_19(IServiceProvider? _) => Solid(0x2423D1AE);     // AccentTintBrush
    internal static object Build_20(IServiceProvider? _) => Solid(0x4023D1AE);     // AccentTintStrongBrush
    internal static object Build_21(IServiceProvider? _) => Solid(Hair);           // SliderTrackFill
    internal static object Build_22(IServiceProvider? _) => Solid(Strong);         // SliderTrackFillPointerOver
    internal static object Build_23(IServiceProvider? _) => Solid(Strong);         // SliderTrackFillPressed
    internal static object Build_24(IServiceProvider? _) => Solid(Accent);         // SliderTrackValueFill
    internal static object Build_25(IServiceProvider? _) => Solid(AccentSoft);     // SliderTrackValueFillPointerOver
    internal static object Build_26(IServiceProvider? _) => Solid(Accent);         // SliderTrackValueFillPressed
    internal static object Build_27(IServiceProvider? _) => Solid(Accent);         // SliderThumbBackground
    internal static object Build_28(IServiceProvider? _) => Solid(AccentSoft);     // SliderThumbBackgroundPointerOver
    internal static object Build_29(IServiceProvider? _) => Solid(Accent);         // SliderThumbBackgroundPressed

    /// <summary>StripeBrush: diagonal stripes of the raised surface and the panel, 8 px apart.</summary>
    internal static object Build_30(IServiceProvider? _) => new LinearGradientBrush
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

    /// <summary>AppLogo: the phone page's logo, a rounded square with the green-to-accent gradient.</summary>
    internal static object Build_31(IServiceProvider? _) => new DrawingImage(new GeometryDrawing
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
