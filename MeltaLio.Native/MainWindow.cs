/*
 * Builds the main window in code: a header, a status line, the channel list, and a side panel that
 * shows a QR code for sending a list from a phone. On open it loads the active playlist through
 * PlaylistLoader. A list received by PlaylistReceiver is stored as the only active playlist, and
 * then the channels are reloaded. A 250 ms timer hides the mouse cursor after it has rested three
 * seconds inside the window. The pointer is read from Avalonia pointer events, or by querying X11
 * directly when the window is an X11 window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MeltaLio.Core;
using QRCoder;

namespace MeltaLio.Native;

/// <summary>Ana pencere: etkin listenin kanalları ve telefondan liste alma.</summary>
public sealed class MainWindow : Window
{
    /// <summary>How long the pointer must rest inside the window before it is hidden.</summary>
    private static readonly TimeSpan PointerRest = TimeSpan.FromSeconds(3);

    private readonly TextBlock _status = new() { Classes = { "hint" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly ListBox _channels = new();
    private readonly Image _qrCode = new() { Width = 220, Height = 220 };
    private readonly TextBlock _receiverAddress = new() { Classes = { "key" }, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _receiverNote = new() { Classes = { "cardHint" } };
    /// <summary>
    /// Hidden until a receiver is started, and hidden again once a list has been accepted.
    /// </summary>
    private readonly Border _receiverCard;
    /// <summary>
    /// Because CheckPointer polls at this period, the cursor hides between 3 s and about 3.25 s
    /// after the last movement.
    /// </summary>
    private readonly DispatcherTimer _pointerTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Null while no receiver runs. StartReceiver creates it, and AcceptAsync and OnClosed dispose
    /// it.
    /// </summary>
    private PlaylistReceiver? _receiver;
    /// <summary>
    /// Zero unless the window is an X11 window on Linux. A non-zero value switches pointer tracking
    /// from events to polling in CheckPointer.
    /// </summary>
    private nint _x11Window;
    /// <summary>
    /// The last pointer position read from X11, compared on each tick to detect movement.
    /// </summary>
    private (int X, int Y) _pointer;
    private bool _pointerInside, _buttonDown;
    private DateTime _pointerMovedAt = DateTime.UtcNow;

    public MainWindow()
    {
        Title = "MeltaLio";
        Width = 1000;
        Height = 680;
        // Binding to the resource observable lets the background follow later changes of the
        // WindowBg resource.
        this.Bind(BackgroundProperty, this.GetResourceObservable("WindowBg"));

        var logo = new Image { Width = 34, Height = 34, Margin = new Thickness(0, 0, 12, 0) };
        logo.Bind(Image.SourceProperty, logo.GetResourceObservable("AppLogo"));
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            Children = { logo, new TextBlock { Text = "MELTALIO", Classes = { "display" }, FontSize = 30, VerticalAlignment = VerticalAlignment.Center } },
        };

        var send = new Button { Content = "Telefondan liste gönder", Classes = { "accent" }, HorizontalAlignment = HorizontalAlignment.Stretch };
        send.Click += (_, _) => StartReceiver();
        _receiverCard = new Border
        {
            Classes = { "card" },
            IsVisible = false,
            Margin = new Thickness(0, 12, 0, 0),
            Child = new StackPanel { Spacing = 10, Children = { _qrCode, _receiverAddress, _receiverNote } },
        };
        var side = new StackPanel { Width = 270, Margin = new Thickness(20, 0, 0, 0), Children = { send, _receiverCard } };

        // A container being cleared asks the template again with no item.
        _channels.ItemTemplate = new FuncDataTemplate<Channel>((channel, _) => channel is null ? null : ChannelRow(channel));

        var layout = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_status, Dock.Top);
        DockPanel.SetDock(side, Dock.Right);
        // DockPanel places children in order and the last child fills the remaining space, so the
        // channel list must stay last.
        layout.Children.AddRange([header, _status, side, _channels]);
        Content = layout;

        Opened += (_, _) => OnOpened();
        Closed += (_, _) => OnClosed();
        _pointerTimer.Tick += (_, _) => CheckPointer();
        PointerMoved += (_, e) => OnPointer(e);
        PointerPressed += (_, e) => OnPointer(e);
        PointerReleased += (_, e) => OnPointer(e);
        PointerExited += (_, _) =>
        {
            // On X11 the timer's own query decides whether the pointer is inside, so this event
            // changes nothing there.
            if (_x11Window != 0) return;
            _pointerInside = false;
            CursorVisibility.Show();
        };
    }

    /// <summary>
    /// The badge is docked right before the text stack is added, so the name and group take the
    /// remaining width on the left.
    /// </summary>
    private static Control ChannelRow(Channel channel)
    {
        var badge = new Border { Classes = { "livePill" }, Child = new TextBlock { Text = channel.Badge } };
        DockPanel.SetDock(badge, Dock.Right);
        return new DockPanel
        {
            Margin = new Thickness(12, 8),
            Children =
            {
                badge,
                new StackPanel { Children = { new TextBlock { Text = channel.Name, Classes = { "cardTitle" } }, new TextBlock { Text = channel.Group, Classes = { "hint" } } } },
            },
        };
    }

    private void OnOpened()
    {
        LocalizationUi.Apply(this);
        // Any other kind of handle leaves _x11Window at zero, and the event handlers track the
        // pointer instead.
        if (OperatingSystem.IsLinux() && TryGetPlatformHandle() is { HandleDescriptor: "XID" } handle)
        {
            _x11Window = handle.Handle;
            CursorVisibility.RegisterX11Window(_x11Window);
        }
        _pointerTimer.Start();
        // Loading starts without being awaited. Failures inside the loader are caught in
        // LoadChannelsAsync and shown in the status line.
        _ = LoadChannelsAsync();
    }

    private void OnClosed()
    {
        _pointerTimer.Stop();
        _receiver?.Dispose();
        if (_x11Window != 0) CursorVisibility.UnregisterX11Window(_x11Window);
    }

    /// <summary>Loads the active playlist (else the first) into the list.</summary>
    private async Task LoadChannelsAsync()
    {
        var playlists = PlaylistStore.Load();
        // Falls back to the first stored playlist when none is marked active; if several are
        // marked, the first marked one wins.
        var entry = playlists.FirstOrDefault(playlist => playlist.IsActive) ?? playlists.FirstOrDefault();
        // Clearing the list first means old channels are not shown during a reload or after a
        // failed load.
        _channels.ItemsSource = null;
        if (entry is null)
        {
            _status.Text = Localization.T("Henüz liste yok. Telefondan bir liste gönder.");
            return;
        }

        _status.Text = Localization.T("Liste yükleniyor...");
        try
        {
            // Progress captures the UI synchronization context when it is created here, so reports
            // from the loader update the status text on the UI thread.
            var progress = new Progress<string>(text => _status.Text = text);
            var channels = await PlaylistLoader.LoadChannelsAsync(Program.Http, entry, AppPaths.PlaylistCacheDirectory, false, progress);
            _channels.ItemsSource = channels;
            // The count is formatted with the current culture's group separators, as in a list
            // name followed by "· 1,234" and the word for channels.
            _status.Text = $"{entry.Name} · {channels.Count:N0} {Localization.T("kanal")}";
        }
        catch (Exception ex)
        {
            AppLog.Write("Liste yüklenemedi", ex);
            _status.Text = $"{Localization.T("Liste yüklenemedi:")} {ex.Message}";
        }
    }

    private void StartReceiver()
    {
        // A second click while a receiver runs does nothing, so only one listener and one QR code
        // exist at a time.
        if (_receiver is not null) return;
        _receiver = PlaylistReceiver.Start();
        // Received is raised on the receiver's socket thread.
        _receiver.Received += entry => Dispatcher.UIThread.Post(() => _ = AcceptAsync(entry));
        // Without a home-network address a phone cannot reach this computer, but the same form
        // still opens here.
        var address = _receiver.Url ?? $"http://localhost:{_receiver.Port}/?k={_receiver.Token}";
        _receiverAddress.Text = address;
        // The note is chosen in Turkish and then passed through T, so it follows the language
        // preference.
        _receiverNote.Text = Localization.T(_receiver.Url is null
            ? "Bu bilgisayarda ev ağı adresi bulunamadı; form yalnız bu bilgisayarda açılır."
            : "Telefonunla QR kodu okut ya da adresi aç.");
        // The QR code is rendered as PNG bytes at 8 pixels per module with medium error
        // correction, then decoded into a bitmap. The memory stream is disposed right after the
        // Bitmap is constructed.
        using (var png = new MemoryStream(PngByteQRCodeHelper.GetQRCode(address, QRCodeGenerator.ECCLevel.M, 8)))
            _qrCode.Source = new Bitmap(png);
        _receiverCard.IsVisible = true;
    }

    /// <summary>The sent list becomes the only active playlist and opens.</summary>
    private Task AcceptAsync(PlaylistEntry entry)
    {
        var playlists = PlaylistStore.Load();
        // Earlier playlists stay stored but are all deactivated, and the received entry is
        // appended as active, so exactly one entry is active afterwards.
        foreach (var playlist in playlists) playlist.IsActive = false;
        entry.IsActive = true;
        playlists.Add(entry);
        PlaylistStore.Save(playlists);
        // The receiver closes after one list, so sending another list from a phone needs a new
        // click.
        _receiver?.Dispose();
        _receiver = null;
        _receiverCard.IsVisible = false;
        // Returns the reload task; the receiver's Received handler discards it.
        return LoadChannelsAsync();
    }

    private void OnPointer(PointerEventArgs e)
    {
        // On X11 the timer reads the pointer itself.
        if (_x11Window != 0) return;
        _pointerInside = true;
        // Only the left button counts as held, and while it is held CheckPointer never hides the
        // cursor.
        _buttonDown = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
        PointerActive();
    }

    private void PointerActive()
    {
        _pointerMovedAt = DateTime.UtcNow;
        CursorVisibility.Show();
    }

    private void CheckPointer()
    {
        if (_x11Window != 0)
        {
            // TryQueryPointer writes the inside and button state straight into the fields; a
            // failed query skips the whole tick. Because no move events are used on X11, movement
            // is found by comparing the new position with the last one.
            if (!X11.TryQueryPointer(_x11Window, out var x, out var y, out _pointerInside, out _buttonDown)) return;
            if ((x, y) != _pointer)
            {
                _pointer = (x, y);
                PointerActive();
            }
        }

        // Outside the window the cursor is always shown. Inside, it hides once 3 s pass with no
        // movement and no held left button. For example, with the last move at 10.0 s, the tick at
        // 12.75 s still shows the cursor and the tick at 13.0 s hides it.
        if (!_pointerInside) CursorVisibility.Show();
        else if (!_buttonDown && DateTime.UtcNow - _pointerMovedAt >= PointerRest) CursorVisibility.Hide();
    }
}
