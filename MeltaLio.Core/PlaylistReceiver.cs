/*
 * Runs a small LAN HTTP server for the QR flow: Start binds a listener, builds a tokenized link
 * from a private IPv4 address, and starts an accept loop that hands each connection to its own
 * handler. Each handler reads one bounded request, Route checks the path and token, serves the
 * form on GET, and on POST turns the fields into a PlaylistEntry through PlaylistLoader. Only the
 * first valid submission raises Received. The shared _received flag and the _stop token tie the
 * concurrent handlers together, and Dispose cancels everything in flight.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;

namespace MeltaLio.Core;

/// <summary>
/// Short-lived LAN server used by the QR flow. It deliberately accepts one
/// tokenized HTTP request and then lets the listener close, so the form is not
/// left reachable after it has served its single purpose.
/// </summary>
public sealed class PlaylistReceiver : IDisposable
{
    /// <summary>
    /// Headers must end within the first 16 KB; the body gets its own 16 KB, so the 32 KB buffer
    /// always fits both (bodyStart is at most 16384, plus at most 16384 body bytes).
    /// </summary>
    private const int MaxHeaderBytes = 16 * 1024;
    private const int MaxBodyBytes = 16 * 1024;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// 0 until a valid POST wins the Interlocked.Exchange in Route, then 1 for the receiver's
    /// lifetime.
    /// </summary>
    private int _received;

    public event Action<PlaylistEntry>? Received;

    /// <summary>
    /// Null when no private IPv4 address was found; the listener still runs and Token and Port stay
    /// valid.
    /// </summary>
    public string? Url { get; }
    public string Token { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private PlaylistReceiver(TcpListener listener, string? url, string token)
    {
        _listener = listener;
        Url = url;
        Token = token;
    }

    public static PlaylistReceiver Start(int preferredPort = 8970)
    {
        TcpListener listener;
        try
        {
            // IPAddress.Any binds every interface, so a phone on the same network can reach the
            // port.
            listener = new TcpListener(IPAddress.Any, preferredPort);
            listener.Start();
        }
        catch (SocketException)
        {
            // If another process already holds the fixed port, keep the QR
            // flow usable by taking whatever local port Windows provides.
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
        }

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Six random bytes give a 12-character lowercase hex token, e.g. "a1b2c3d4e5f6", which the
        // link carries as ?k=.
        var tokenBytes = RandomNumberGenerator.GetBytes(6);
        var token = Convert.ToHexString(tokenBytes).ToLowerInvariant();
        var address = LocalAddress();
        var url = address is null ? null : $"http://{address}:{port}/?k={token}";
        var receiver = new PlaylistReceiver(listener, url, token);
        // The loop is started before returning and not awaited; it runs until Dispose cancels
        // _stop.
        _ = receiver.AcceptLoopAsync();
        return receiver;
    }

    /// <summary>
    /// Chooses the home-network address placed in a phone's QR link. Only
    /// private IPv4 ranges qualify, with 192.168.x.x preferred.
    /// </summary>
    public static IPAddress? LocalAddress()
    {
        try
        {
            // Interfaces in state Unknown are admitted as well as Up; FirstOrDefault returns null
            // when every candidate scores 9.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus is OperationalStatus.Up or OperationalStatus.Unknown &&
                            n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .OrderBy(Preference)
                .FirstOrDefault(a => Preference(a) < 9);
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lower is better; addresses outside the private ranges score 9 and are
    /// never chosen.
    /// </summary>
    private static int Preference(IPAddress address)
    {
        var b = address.GetAddressBytes();
        if (b[0] == 192 && b[1] == 168) return 0;
        if (b[0] == 10) return 1;
        if (b[0] == 172 && b[1] is >= 16 and <= 31) return 2;
        return 9;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Dispose cancels the token and stops the listener; either can make this throw,
                // and the filter below treats that as shutdown.
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error while not stopping only drops that attempt; the loop keeps
                // listening.
                continue;
            }

            // Not awaited, so a slow client cannot block later connections, and several handlers
            // may run at once.
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // Linked to _stop, so the 15-second limit and Dispose both end a stalled read or
                // write.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var stream = client.GetStream();

                var request = await ReadRequestAsync(stream, timeout.Token);
                // A request that cannot be parsed gets a bare 400 rather than the form.
                var response = request is null ? Respond(400, "") : Route(request.Value);
                await stream.WriteAsync(response, timeout.Token);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
            {
                // A malformed or abandoned phone request should not leak any
                // detail back to the waiting desktop dialog.
            }
        }
    }

    private static async Task<Request?> ReadRequestAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[MaxHeaderBytes + MaxBodyBytes];
        var length = 0;
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            // Header reads are capped at MaxHeaderBytes; these reads may already pull in part or
            // all of the body.
            if (length >= MaxHeaderBytes) return null;
            var read = await stream.ReadAsync(buffer.AsMemory(length, MaxHeaderBytes - length), token);
            if (read == 0) return null;
            length += read;
            headerEnd = IndexOf(buffer, length, "\r\n\r\n"u8);
        }

        var headerText = Encoding.ASCII.GetString(buffer, 0, headerEnd);
        var lines = headerText.Split("\r\n", StringSplitOptions.None);
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return null;

        var contentLength = 0;
        foreach (var line in lines.Skip(1))
        {
            var separator = line.IndexOf(':');
            if (separator <= 0 || !line[..separator].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                continue;
            // Every Content-Length line is parsed, so the last one wins; an unparsable value
            // rejects the request.
            if (!int.TryParse(line[(separator + 1)..].Trim(), out contentLength)) return null;
        }
        if (contentLength < 0 || contentLength > MaxBodyBytes) return null;
        // Skips the four CRLFCRLF bytes. With headerEnd 100 and Content-Length 30, the loop reads
        // until length reaches 134.
        var bodyStart = headerEnd + 4;
        while (length - bodyStart < contentLength)
        {
            // Reads only the missing body bytes, so bytes past the declared length are never
            // requested.
            var read = await stream.ReadAsync(buffer.AsMemory(length, bodyStart + contentLength - length), token);
            if (read == 0) return null;
            length += read;
        }

        var target = parts[1];
        var queryStart = target.IndexOf('?');
        var path = queryStart < 0 ? target : target[..queryStart];
        var queryText = queryStart < 0 ? "" : target[(queryStart + 1)..];
        var query = ParseForm(queryText);
        var form = ParseForm(Encoding.UTF8.GetString(buffer, bodyStart, contentLength));
        return new Request(parts[0].ToUpperInvariant(), path, query, form);
    }

    private static int IndexOf(byte[] buffer, int length, ReadOnlySpan<byte> value)
        => buffer.AsSpan(0, length).IndexOf(value);

    internal static Dictionary<string, string> ParseForm(string text)
    {
        // '+' becomes a space before percent-decoding, so "a+b%2B" decodes to "a b+".
        static string Decode(string value)
            => Uri.UnescapeDataString(value.Replace('+', ' '));

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var name = Decode(separator < 0 ? pair : pair[..separator]);
            var value = separator < 0 ? "" : Decode(pair[(separator + 1)..]);
            // A repeated name keeps its last value, and a pair without '=' maps to an empty
            // string.
            result[name] = value;
        }
        return result;
    }

    private byte[] Route(Request request)
    {
        // Answered before the token check, so a browser's automatic icon request never receives
        // the expired-link page.
        if (request.Path == "/favicon.ico") return Respond(404, "");
        if (request.Path != "/" || !TokenMatches(request.Query.GetValueOrDefault("k")))
            return Respond(403, ReceiverPage.Message(Localization.T("Bu bağlantının süresi dolmuş"), Localization.T("Cihazdaki QR kodu yeniden okut.")));

        if (request.Method == "GET") return Respond(200, ReceiverPage.Form(Token));
        if (request.Method != "POST") return Respond(405, "");

        var (entry, error) = CreateEntry(request.Form);
        // An invalid submission redraws the form with the posted values and error and does not use
        // up the single allowed submission.
        if (entry is null) return Respond(200, ReceiverPage.Form(Token, request.Form, error));
        // The atomic exchange lets exactly one valid POST through even when handlers race.
        if (Interlocked.Exchange(ref _received, 1) == 1)
            return Respond(200, ReceiverPage.Message(Localization.T("Liste zaten gönderildi"), ""));

        // Handlers run synchronously inside this request handler, before the success page is
        // written back.
        Received?.Invoke(entry);
        return Respond(200, ReceiverPage.Message(Localization.T("Liste gönderildi"), Localization.T("Liste cihazında açılıyor. Bu sayfayı kapatabilirsin.")));
    }

    private bool TokenMatches(string? token)
        => token is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(token), Encoding.ASCII.GetBytes(Token));

    internal static (PlaylistEntry? Entry, string? Error) CreateEntry(IReadOnlyDictionary<string, string> form)
    {
        var name = form.GetValueOrDefault("name");
        // Any type other than "xtream", including a missing one, is treated as a plain playlist
        // URL; absent fields become empty strings.
        if (form.GetValueOrDefault("type") == "xtream")
        {
            var entry = PlaylistLoader.CreateXtreamEntry(form.GetValueOrDefault("server") ?? "", form.GetValueOrDefault("user") ?? "", form.GetValueOrDefault("pass") ?? "", name);
            return entry is null
                ? (null, Localization.T("Sunucu, kullanıcı adı ve şifreyi kontrol edin"))
                : (entry, null);
        }

        var urlEntry = PlaylistLoader.CreateUrlEntry(form.GetValueOrDefault("url") ?? "", name);
        return urlEntry is null
            ? (null, Localization.T("Geçerli bir http veya https adresi girin"))
            : (urlEntry, null);
    }

    private static byte[] Respond(int status, string html)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // Any status without its own case is labelled Method Not Allowed; Route passes only 405
        // besides the listed codes.
        var reason = status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", _ => "Method Not Allowed" };
        var head = $"HTTP/1.1 {status} {reason}\r\n" +
                   "Content-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {body.Length}\r\n" +
                   "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        return [.. Encoding.ASCII.GetBytes(head), .. body];
    }

    private readonly record struct Request(
        string Method,
        string Path,
        IReadOnlyDictionary<string, string> Query,
        IReadOnlyDictionary<string, string> Form);

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless, because cancellation is requested on the first
        // call.
        if (_stop.IsCancellationRequested) return;
        // Cancelling before Stop means the accept loop's exception filter already sees the stop
        // request and exits instead of retrying.
        _stop.Cancel();
        _listener.Stop();
    }
}
