/*
 * Sets up the whole look of the application in code and opens the main window on desktop.
 * InitializeAppResources forces the dark variant, adds FluentTheme, appends the app's own style
 * rules, and finally registers the named resources that the rules look up by key. Each rule is
 * built by Rule from a selector and a list of Set setters; colours come either from Dynamic
 * resource keys or from fixed Solid brushes. Most hover, press, focus and selection rules go
 * through Presenter or BorderElement, because the Fluent templates apply their state visuals to
 * those template parts. Rules are added in sequence, and where two rules match the same property
 * the later one wins, so combined states such as accent plus hover come after the plain ones.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace MeltaLio.Native;

public partial class App : Application
{
    /// <summary>
    /// Base URI for resolving DisplayFont; the font asset path itself is absolute, so this only
    /// anchors the FontFamily constructor used by the "display" text rule.
    /// </summary>
    private const string BaseUri = "avares://MeltaLio/App.axaml";
    /// <summary>
    /// Avalonia font reference: the part before '#' is the asset folder holding the font files, and
    /// the part after it is the family name looked up inside them.
    /// </summary>
    private const string DisplayFont = "avares://MeltaLio/Assets#Bebas Neue";
    /// <summary>
    /// ARGB value with a zero alpha byte, so the brush draws nothing whatever its RGB part is; used
    /// wherever a rule must clear a background or border the theme would otherwise paint.
    /// </summary>
    private const uint Transparent = 0x00FFFFFF;
    /// <summary>
    /// Fully opaque dark ink for text drawn on accent fills. Both accent buttons and the live pill
    /// use it as a fixed brush, so it stays the same whatever the resources hold.
    /// </summary>
    private const uint InkOnAccent = 0xFF0A0A0A;

    /// <summary>
    /// The theme is built in code, so there is no XAML service provider to hand to FluentTheme.
    /// </summary>
    public override void Initialize() => InitializeAppResources(null!, this);

    /// <summary>
    /// Only the classic desktop lifetime gets a MainWindow; under any other lifetime no window is
    /// created here. The base call comes after the window is assigned.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Called from Initialize with a null provider. FluentTheme is added before the custom rules so
    /// that they are applied over its defaults. The resources are registered last, which works
    /// because Dynamic references are resolved when a style is applied, not when it is built.
    /// </summary>
    private static void InitializeAppResources(IServiceProvider serviceProvider, App app)
    {
        // Uses a soft cast, so if Resources is not a ResourceDictionary the capacity step is
        // skipped. The extra 32 matches the 32 entries registered at the end of this method (31
        // deferred brushes plus one plain number).
        var dictionary = app.Resources as ResourceDictionary;
        dictionary?.EnsureCapacity(dictionary.Count + 32);

        // Pins the dark variant so FluentTheme serves its dark resources whatever the operating
        // system setting is.
        app.RequestedThemeVariant = ThemeVariant.Dark;

        var styles = app.Styles;
        // Must be the first style added, because every rule below relies on coming after it to
        // override its values.
        styles.Add(new FluentTheme(serviceProvider));

        // ---- Buttons ------------------------------------------------------
        styles.Add(Rule(x => x.OfType<Button>(),
            Set(TemplatedControl.BackgroundProperty, Dynamic("SurfaceBg")),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextBg")),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("BorderBg")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(TemplatedControl.PaddingProperty, new Thickness(16, 11)),
            Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

        // Vertically centres any TextBlock inside a button's content, so text in composite content
        // lines up with icons placed beside it.
        styles.Add(Rule(x => x.OfType<Button>().Descendant().OfType<TextBlock>(),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Hover targets the template's content presenter rather than Button itself, because the
        // Fluent button template sets the presenter's properties per state, and a setter on
        // Button.Background would be covered on hover.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface2Bg")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("Border2Bg")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("TextBg"))));

        // Added after the hover rule, so while a button is both hovered and pressed this
        // background wins; border and foreground still come from the hover rule.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class(":pressed")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface3Bg"))));

        // Opacity on the presenter dims the whole visible button, content included, to 45 percent.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class(":disabled")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("SurfaceBg")),
            Set(Visual.OpacityProperty, 0.45)));

        // Matches keyboard focus only, not pointer focus. The accent border is 2 pixels against
        // the default 1 pixel, so the focused button stands out.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class(":focus-visible")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(2))));

        // Applies in every state, since it names no pseudo-class. Dark InkOnAccent text is set
        // here because the base rules would otherwise give the text TextBg.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("accent")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
            Set(ContentPresenter.ForegroundProperty, Solid(InkOnAccent))));

        // Needed because the plain accent rule is added after the generic hover rule and would
        // otherwise keep the accent fill under the pointer; this later rule swaps in the softer
        // accent.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("accent").Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentSoftBrush")),
            Set(ContentPresenter.ForegroundProperty, Solid(InkOnAccent))));

        // Uses TextBg for the focus ring, because an AccentBrush border would blend into the
        // accent fill and show no ring at all.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("accent").Class(":focus-visible")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("TextBg")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(2))));

        // Sets the Button's own properties, which the template uses in the normal state. The state
        // rules that follow handle hover and disabled, where the presenter is styled directly.
        styles.Add(Rule(x => x.OfType<Button>().Class("ghost"),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        // Added after the generic hover rule, so a hovered ghost button gets Surface2Bg from here,
        // with the rest coming from the generic rule.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("ghost").Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface2Bg"))));

        // Overrides the generic disabled rule, keeping the ghost background clear instead of
        // SurfaceBg, and dims it further, to 35 percent instead of 45.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("ghost").Class(":disabled")),
            Set(ContentPresenter.BackgroundProperty, Solid(Transparent)),
            Set(Visual.OpacityProperty, 0.35)));

        // Fixed 44 by 44 square with no padding, so the icon content is centred in the full area.
        // The radius of 10 matches the base button.
        styles.Add(Rule(x => x.OfType<Button>().Class("icon"),
            Set(Layoutable.WidthProperty, 44.0),
            Set(Layoutable.HeightProperty, 44.0),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10))));

        // A radius of 22, half the 44-pixel side, turns the square icon button into a circle.
        styles.Add(Rule(x => x.OfType<Button>().Class("icon").Class("round"),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(22))));

        // Keeps the border but clears the fill, and uses the stronger Border2Bg so the outline is
        // visible on its own.
        styles.Add(Rule(x => x.OfType<Button>().Class("outline"),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("Border2Bg"))));

        // A corner radius of 16 is half the 32-pixel height, so the ends are fully round. The
        // padding is horizontal only, and the height alone sets the vertical size.
        styles.Add(Rule(x => x.OfType<Button>().Class("pill"),
            Set(Layoutable.HeightProperty, 32.0),
            Set(TemplatedControl.PaddingProperty, new Thickness(13, 0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
            Set(TemplatedControl.FontSizeProperty, 12.0),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("Border2Bg")),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextMutedBg"))));

        // Inverts the colours for the selected pill: a TextBg fill and border with text in
        // WindowBg.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("pill").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("TextBg")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("TextBg")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("WindowBg"))));

        // Accent-tinted variant of the pill; because it is added after the "active" rule, a pill
        // carrying both classes shows these colours.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("pill").Class("accentPill")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentTintStrongBrush")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("AccentSoftBrush"))));

        // The segment has no border and a transparent fill, so only the active state below gives
        // it a visible shape.
        styles.Add(Rule(x => x.OfType<Button>().Class("segment"),
            Set(Layoutable.HeightProperty, 38.0),
            Set(TemplatedControl.PaddingProperty, new Thickness(16, 0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextMutedBg")),
            Set(TemplatedControl.FontSizeProperty, 13.0)));

        // Same inverted colour scheme as the active pill: a TextBg fill with WindowBg text.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("segment").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("TextBg")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("WindowBg"))));

        // Removes padding, border and fill, so the button takes up only the space of its text.
        styles.Add(Rule(x => x.OfType<Button>().Class("linkButton"),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextMutedBg")),
            Set(TemplatedControl.FontSizeProperty, 12.5)));

        // Keeps the fill clear on hover, overriding Surface2Bg from the generic hover rule, and
        // shows hover by turning the text accent-coloured.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("linkButton").Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Solid(Transparent)),
            Set(ContentPresenter.ForegroundProperty, Dynamic("AccentBrush"))));

        // A radius of 16 on a 32-pixel height gives round ends. The 7-pixel right and bottom
        // margins leave gaps between chips placed side by side or wrapped onto rows.
        styles.Add(Rule(x => x.OfType<Button>().Class("chip"),
            Set(Layoutable.HeightProperty, 32.0),
            Set(Layoutable.MinWidthProperty, 52.0),
            Set(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
            Set(Layoutable.MarginProperty, new Thickness(0, 0, 7, 7)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(16)),
            Set(TemplatedControl.FontSizeProperty, 12.0),
            Set(TemplatedControl.BackgroundProperty, Dynamic("SurfaceBg")),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("BorderBg"))));

        // Same accent-tinted selected look as accentPill and the active trackOption, so these
        // three selections look alike.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("chip").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentTintStrongBrush")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("AccentSoftBrush"))));

        // Only font size and radius change here. Background and border come from the base button
        // rule until the active rule below applies.
        styles.Add(Rule(x => x.OfType<Button>().Class("trackOption"),
            Set(TemplatedControl.FontSizeProperty, 12.5),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8))));

        // Same selected colours as the active chip; the foreground uses the soft accent rather
        // than InkOnAccent, because the fill is a tint rather than the full accent.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("trackOption").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentTintStrongBrush")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("AccentSoftBrush"))));

        // A radius of 18 on a 36 by 36 square makes a circle. The zero border thickness means the
        // active state must set its own thickness to show a border.
        styles.Add(Rule(x => x.OfType<Button>().Class("backButton"),
            Set(Layoutable.WidthProperty, 36.0),
            Set(Layoutable.HeightProperty, 36.0),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(18)),
            Set(TemplatedControl.BackgroundProperty, Dynamic("Surface2Bg")),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        // Sets a 1-pixel thickness explicitly, because the back-button rule set zero on the Button
        // and the accent border would otherwise not be drawn.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("backButton").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentTintStrongBrush")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(1))));

        // Stretching both the button and its content makes each tab fill its row, so content can
        // sit at the left and right edges of the full width.
        styles.Add(Rule(x => x.OfType<Button>().Class("settingsTab"),
            Set(Layoutable.HeightProperty, 42.0),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
            Set(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextMutedBg")),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Set(TemplatedControl.FontSizeProperty, 13.5),
            Set(TemplatedControl.FontWeightProperty, FontWeight.Medium)));

        // The active tab is shown by a filled Surface2Bg background and full TextBg text, against
        // the transparent, muted normal state.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("settingsTab").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface2Bg")),
            Set(ContentPresenter.ForegroundProperty, Dynamic("TextBg"))));

        // Fixed 74-pixel height with stretched content, so cards in a list line up and can place
        // content across the full width.
        styles.Add(Rule(x => x.OfType<Button>().Class("optionCard"),
            Set(Layoutable.HeightProperty, 74.0),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(TemplatedControl.PaddingProperty, new Thickness(16, 0)),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)));

        // Uses the lighter AccentTintBrush, while the chips and pills use AccentTintStrongBrush.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("optionCard").Class("active")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("AccentTintBrush")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush"))));

        // The class "card" on a Button is styled apart from the "card" class on Border further
        // down; the type in the selector keeps the two separate.
        styles.Add(Rule(x => x.OfType<Button>().Class("card"),
            Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            Set(TemplatedControl.BackgroundProperty, Dynamic("PanelBg")),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("BorderBg"))));

        // The poster button draws no frame or fill of its own; its outline comes from a descendant
        // Border with the class posterFrame, styled by the rules below.
        styles.Add(Rule(x => x.OfType<Button>().Class("poster"),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10))));

        // Keeps the hover fill clear, overriding the generic hover rule, so the poster image is
        // not covered; hover shows only through the frame border.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("poster").Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Solid(Transparent))));

        // The frame Border inside the poster carries the visible outline in the normal state.
        styles.Add(Rule(x => x.OfType<Button>().Class("poster").Descendant().OfType<Border>().Class("posterFrame"),
            Set(Border.BorderBrushProperty, Dynamic("BorderBg")),
            Set(Border.BorderThicknessProperty, new Thickness(1))));

        // Hover changes only the frame's colour, to the stronger Border2Bg; its thickness stays at
        // 1 from the rule above.
        styles.Add(Rule(x => x.OfType<Button>().Class("poster").Class(":pointerover").Descendant().OfType<Border>().Class("posterFrame"),
            Set(Border.BorderBrushProperty, Dynamic("Border2Bg"))));

        // Focus is drawn on the frame: 2 pixels of accent, in place of the presenter border used
        // by other buttons.
        styles.Add(Rule(x => x.OfType<Button>().Class("poster").Class(":focus-visible").Descendant().OfType<Border>().Class("posterFrame"),
            Set(Border.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(Border.BorderThicknessProperty, new Thickness(2))));

        // Cancels the 2-pixel presenter border from the generic focus rule, so a focused poster
        // shows one ring, the frame's, and not two.
        styles.Add(Rule(Presenter(x => x.OfType<Button>().Class("poster").Class(":focus-visible")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(0))));

        // ---- Text ---------------------------------------------------------
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("display"),
            Set(TextBlock.FontFamilyProperty, new FontFamily(new Uri(BaseUri), DisplayFont)),
            Set(TextBlock.FontWeightProperty, FontWeight.Normal),
            Set(TextBlock.LetterSpacingProperty, 0.6),
            Set(TextBlock.PaddingProperty, new Thickness(0, 2, 0, 5))));

        // Small bold label with wide letter spacing, drawn in the faintest text colour.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("eyebrow"),
            Set(TextBlock.FontSizeProperty, 10.5),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.LetterSpacingProperty, 2.2),
            Set(TextBlock.ForegroundProperty, Dynamic("TextFaint2Bg"))));

        // Sets only size and weight, so the colour is inherited from the parent.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("sectionTitle"),
            Set(TextBlock.FontSizeProperty, 20.0),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        // Sets only size and weight; the colour is inherited from the parent, as with
        // sectionTitle.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("cardTitle"),
            Set(TextBlock.FontSizeProperty, 14.5),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold)));

        // Wraps long text and fixes the line height at 19 pixels for 12.5-pixel text, so wrapped
        // lines keep an even spacing.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("cardHint"),
            Set(TextBlock.FontSizeProperty, 12.5),
            Set(TextBlock.ForegroundProperty, Dynamic("TextFaint2Bg")),
            Set(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            Set(TextBlock.LineHeightProperty, 19.0)));

        // Single-line variant of the faint hint text; unlike cardHint it sets no wrapping.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("hint"),
            Set(TextBlock.FontSizeProperty, 12.0),
            Set(TextBlock.ForegroundProperty, Dynamic("TextFaint2Bg"))));

        // Bold text in full TextBg.
        styles.Add(Rule(x => x.OfType<TextBlock>().Class("key"),
            Set(TextBlock.FontSizeProperty, 12.0),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.ForegroundProperty, Dynamic("TextBg"))));

        // ---- Borders ------------------------------------------------------
        styles.Add(Rule(x => x.OfType<Border>().Class("card"),
            Set(Border.BackgroundProperty, Dynamic("CardBg")),
            Set(Border.BorderBrushProperty, Dynamic("BorderBg")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(12)),
            Set(Decorator.PaddingProperty, new Thickness(22))));

        // Uses fixed Solid colours rather than resource keys, so this panel keeps its look
        // whatever the resources hold.
        styles.Add(Rule(x => x.OfType<Border>().Class("glass"),
            Set(Border.BackgroundProperty, Solid(0xF0111317)),
            Set(Border.BorderBrushProperty, Solid(0xFF343B45)),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(14))));

        // Keycap-style box. Vertical centring lets it sit in line with the text next to it.
        styles.Add(Rule(x => x.OfType<Border>().Class("kbd"),
            Set(Border.BorderBrushProperty, Dynamic("Border2Bg")),
            Set(Border.BorderThicknessProperty, new Thickness(1)),
            Set(Border.CornerRadiusProperty, new CornerRadius(5)),
            Set(Decorator.PaddingProperty, new Thickness(7, 2)),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Styles text inside a kbd box at any depth; the smaller 11-pixel size fits the tight
        // 2-pixel vertical padding.
        styles.Add(Rule(x => x.OfType<Border>().Class("kbd").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontSizeProperty, 11.0),
            Set(TextBlock.ForegroundProperty, Dynamic("TextMutedBg"))));

        // A solid accent badge with a small 3-pixel radius, almost square, unlike the round pills
        // and tags.
        styles.Add(Rule(x => x.OfType<Border>().Class("livePill"),
            Set(Border.BackgroundProperty, Dynamic("AccentBrush")),
            Set(Border.CornerRadiusProperty, new CornerRadius(3)),
            Set(Decorator.PaddingProperty, new Thickness(8, 4)),
            Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Text on the accent badge uses the same InkOnAccent brush as accent buttons.
        styles.Add(Rule(x => x.OfType<Border>().Class("livePill").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontSizeProperty, 10.5),
            Set(TextBlock.FontWeightProperty, FontWeight.Bold),
            Set(TextBlock.LetterSpacingProperty, 1.5),
            Set(TextBlock.ForegroundProperty, Solid(InkOnAccent))));

        // A radius of 14 gives round ends; the padding alone sets the size.
        styles.Add(Rule(x => x.OfType<Border>().Class("tag"),
            Set(Border.BackgroundProperty, Dynamic("Surface2Bg")),
            Set(Border.CornerRadiusProperty, new CornerRadius(14)),
            Set(Decorator.PaddingProperty, new Thickness(10, 5))));

        // Any text inside a tag, at any depth, gets semi-bold muted styling.
        styles.Add(Rule(x => x.OfType<Border>().Class("tag").Descendant().OfType<TextBlock>(),
            Set(TextBlock.FontSizeProperty, 12.0),
            Set(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            Set(TextBlock.ForegroundProperty, Dynamic("TextMutedBg"))));

        // ---- Text boxes ---------------------------------------------------
        styles.Add(Rule(x => x.OfType<TextBox>(),
            Set(TemplatedControl.BackgroundProperty, Dynamic("PanelBg")),
            Set(TemplatedControl.ForegroundProperty, Dynamic("TextBg")),
            Set(TemplatedControl.BorderBrushProperty, Dynamic("BorderBg")),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
            Set(TemplatedControl.PaddingProperty, new Thickness(14, 10))));

        // The TextBox rule above sets only the control's properties. The Fluent TextBox template
        // draws its frame in PART_BorderElement and sets that element per state, so the colours
        // are repeated on the part itself.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>()),
            Set(Border.BackgroundProperty, Dynamic("PanelBg")),
            Set(Border.BorderBrushProperty, Dynamic("BorderBg"))));

        // Hover keeps the PanelBg fill and shows hover by strengthening the border to Border2Bg.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>().Class(":pointerover")),
            Set(Border.BackgroundProperty, Dynamic("PanelBg")),
            Set(Border.BorderBrushProperty, Dynamic("Border2Bg"))));

        // Focus keeps the same fill and marks the field with an accent border.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>().Class(":focus")),
            Set(Border.BackgroundProperty, Dynamic("PanelBg")),
            Set(Border.BorderBrushProperty, Dynamic("AccentBrush"))));

        // Makes the frame invisible in the normal state, for text boxes placed on a surface that
        // already draws its own frame.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>().Class("bare")),
            Set(Border.BackgroundProperty, Solid(Transparent)),
            Set(Border.BorderBrushProperty, Solid(Transparent))));

        // Needed because the generic TextBox hover rule would otherwise give a bare box a border;
        // this later rule wins and keeps it clear.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>().Class("bare").Class(":pointerover")),
            Set(Border.BackgroundProperty, Solid(Transparent)),
            Set(Border.BorderBrushProperty, Solid(Transparent))));

        // Likewise overrides the accent focus border, so a bare box shows no frame even while
        // focused.
        styles.Add(Rule(BorderElement(x => x.OfType<TextBox>().Class("bare").Class(":focus")),
            Set(Border.BackgroundProperty, Solid(Transparent)),
            Set(Border.BorderBrushProperty, Solid(Transparent))));

        // ---- Lists --------------------------------------------------------
        styles.Add(Rule(x => x.OfType<ListBox>(),
            Set(TemplatedControl.BackgroundProperty, Solid(Transparent)),
            Set(TemplatedControl.BorderThicknessProperty, new Thickness(0))));

        // Zero padding and margin let each item's template control its own spacing; the 8-pixel
        // radius rounds the hover and selection fills.
        styles.Add(Rule(x => x.OfType<ListBoxItem>(),
            Set(TemplatedControl.PaddingProperty, new Thickness(0)),
            Set(Layoutable.MarginProperty, new Thickness(0)),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(8))));

        // As with buttons, item states target the presenter part, where the Fluent item template
        // applies its state colours.
        styles.Add(Rule(Presenter(x => x.OfType<ListBoxItem>().Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("HoverBg"))));

        // Added after the hover rule, so a selected item keeps Surface2Bg when the pointer is not
        // over it.
        styles.Add(Rule(Presenter(x => x.OfType<ListBoxItem>().Class(":selected")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface2Bg"))));

        // Needed because the selected rule comes after the hover rule and would hide the hover on
        // a selected item; this later rule gives selected items a darker hover.
        styles.Add(Rule(Presenter(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Dynamic("Surface3Bg"))));

        // Keyboard focus on an item shows a 2-pixel accent border, matching the focused buttons.
        styles.Add(Rule(Presenter(x => x.OfType<ListBoxItem>().Class(":focus-visible")),
            Set(ContentPresenter.BorderBrushProperty, Dynamic("AccentBrush")),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(2))));

        // Fixed colours for lists carrying the onVideo class, which do not follow the resource
        // keys; the descendant step reaches items at any depth inside such a list.
        styles.Add(Rule(Presenter(x => x.OfType<ListBox>().Class("onVideo").Descendant().OfType<ListBoxItem>().Class(":pointerover")),
            Set(ContentPresenter.BackgroundProperty, Solid(0xFF1C2026))));

        // Added after the hover rule above, so a selected item in an onVideo list keeps these
        // fixed fill and border colours even under the pointer.
        styles.Add(Rule(Presenter(x => x.OfType<ListBox>().Class("onVideo").Descendant().OfType<ListBoxItem>().Class(":selected")),
            Set(ContentPresenter.BackgroundProperty, Solid(0x2423D1AE)),
            Set(ContentPresenter.BorderBrushProperty, Solid(0x8023D1AE)),
            Set(ContentPresenter.BorderThicknessProperty, new Thickness(1))));

        // ---- Range and toggle controls ------------------------------------
        styles.Add(Rule(x => x.OfType<Slider>(),
            Set(TemplatedControl.ForegroundProperty, Dynamic("AccentBrush"))));

        // A 3-pixel bar. MinHeight is set to the same value because layout clamps Height up to
        // MinHeight, so a larger minimum would make the bar taller.
        styles.Add(Rule(x => x.OfType<ProgressBar>(),
            Set(TemplatedControl.ForegroundProperty, Dynamic("AccentBrush")),
            Set(TemplatedControl.BackgroundProperty, Dynamic("Surface3Bg")),
            Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(2)),
            Set(Layoutable.MinHeightProperty, 3.0),
            Set(Layoutable.HeightProperty, 3.0)));

        // Empty on and off content removes the text labels, so only the switch itself is drawn.
        styles.Add(Rule(x => x.OfType<ToggleSwitch>(),
            Set(ToggleSwitch.OnContentProperty, ""),
            Set(ToggleSwitch.OffContentProperty, "")));

        // ---- Theme resources ----------------------------------------------
        var resources = (ResourceDictionary)app.Resources;
        // Each AddDeferred registers a factory from ThemeResources under a string key, and the
        // value is built when the key is first looked up. A key here that differs from a Dynamic
        // key used above leaves that property unresolved.
        resources.AddDeferred("WindowBg", ThemeResources.WindowBg);
        resources.AddDeferred("PanelBg", ThemeResources.PanelBg);
        resources.AddDeferred("CardBg", ThemeResources.CardBg);
        resources.AddDeferred("SurfaceBg", ThemeResources.SurfaceBg);
        resources.AddDeferred("Surface2Bg", ThemeResources.Surface2Bg);
        resources.AddDeferred("Surface3Bg", ThemeResources.Surface3Bg);
        resources.AddDeferred("HoverBg", ThemeResources.HoverBg);
        resources.AddDeferred("BorderBg", ThemeResources.BorderBg);
        resources.AddDeferred("Border2Bg", ThemeResources.Border2Bg);
        resources.AddDeferred("DividerBg", ThemeResources.DividerBg);
        resources.AddDeferred("TextBg", ThemeResources.TextBg);
        resources.AddDeferred("TextMutedBg", ThemeResources.TextMutedBg);
        resources.AddDeferred("TextFaintBg", ThemeResources.TextFaintBg);
        resources.AddDeferred("TextFaint2Bg", ThemeResources.TextFaint2Bg);
        resources.AddDeferred("TrackBg", ThemeResources.TrackBg);
        resources.AddDeferred("TrackHoverBg", ThemeResources.TrackHoverBg);
        resources.AddDeferred("AccentBrush", ThemeResources.AccentBrush);
        resources.AddDeferred("AccentSoftBrush", ThemeResources.AccentSoftBrush);
        resources.AddDeferred("AccentTintBrush", ThemeResources.AccentTintBrush);
        resources.AddDeferred("AccentTintStrongBrush", ThemeResources.AccentTintStrongBrush);
        // A plain value rather than a deferred one; along with the Slider keys below, it uses a
        // resource key that the Fluent slider template looks up.
        resources.Add("SliderTrackThemeHeight", 4.0);
        // The Slider keys are looked up by the Fluent slider template, not by the rules above.
        // Because they sit in the application's own Resources, they are found ahead of the theme's
        // defaults.
        resources.AddDeferred("SliderTrackFill", ThemeResources.SliderTrackFill);
        resources.AddDeferred("SliderTrackFillPointerOver", ThemeResources.SliderTrackFillPointerOver);
        resources.AddDeferred("SliderTrackFillPressed", ThemeResources.SliderTrackFillPressed);
        resources.AddDeferred("SliderTrackValueFill", ThemeResources.SliderTrackValueFill);
        resources.AddDeferred("SliderTrackValueFillPointerOver", ThemeResources.SliderTrackValueFillPointerOver);
        resources.AddDeferred("SliderTrackValueFillPressed", ThemeResources.SliderTrackValueFillPressed);
        resources.AddDeferred("SliderThumbBackground", ThemeResources.SliderThumbBackground);
        resources.AddDeferred("SliderThumbBackgroundPointerOver", ThemeResources.SliderThumbBackgroundPointerOver);
        resources.AddDeferred("SliderThumbBackgroundPressed", ThemeResources.SliderThumbBackgroundPressed);
        resources.AddDeferred("StripeBrush", ThemeResources.StripeBrush);
        // The last of the 32 entries counted in the capacity reservation at the top of this
        // method.
        resources.AddDeferred("AppLogo", ThemeResources.AppLogo);
    }

    /// <summary>
    /// Wraps a selector and any number of setters into one Style; with no setters it yields a style
    /// that sets nothing.
    /// </summary>
    private static Style Rule(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        // Style calls the selector function with a null starting selector, so each lambda builds
        // its chain from the root.
        var style = new Style(selector);
        // Setters are added in the order given.
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Accepts any value, including the DynamicResourceExtension from Dynamic, which acts as a
    /// binding, so the property tracks the resource named by the key instead of holding a fixed
    /// value.
    /// </summary>
    private static Setter Set(AvaloniaProperty property, object? value) => new(property, value);

    /// <summary>
    /// The key is resolved when the style applies to a control, so these references may be built
    /// before the resources are registered at the end of InitializeAppResources.
    /// </summary>
    private static DynamicResourceExtension Dynamic(string key) => new(key);

    /// <summary>
    /// Builds one immutable brush per call, shared by every control the rule applies to.
    /// </summary>
    private static ImmutableSolidColorBrush Solid(uint color) => new(color);

    /// <summary>
    /// Extends an owner selector into its control template. For example, Presenter(x =&gt;
    /// x.OfType&lt;Button&gt;().Class(":pressed")) matches a pressed Button's template
    /// ContentPresenter named PART_ContentPresenter, and no other presenters inside the content.
    /// </summary>
    private static Func<Selector?, Selector> Presenter(Func<Selector?, Selector> owner) =>
        x => owner(x).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// Same composition as Presenter but ends at the Border named PART_BorderElement, the part the
    /// TextBox rules colour for each state.
    /// </summary>
    private static Func<Selector?, Selector> BorderElement(Func<Selector?, Selector> owner) =>
        x => owner(x).Template().OfType<Border>().Name("PART_BorderElement");
}
