/*
 * Announces this device on the local network and collects peers that announce themselves, using
 * UDP broadcasts on one shared port. Start binds a single socket, then runs a listener task and a
 * broadcast task that share it until Stop cancels the token and disposes the socket. Each accepted
 * JSON announcement replaces that peer's entry in a concurrent dictionary keyed by device id. Both
 * tasks raise DevicesUpdated with a list pruned of peers silent for over fifteen seconds. A second
 * Start while running does nothing.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Solneza.Transfer.Core.Models;

namespace Solneza.Transfer.Core.Discovery;

public sealed class LanDiscoveryService : IDisposable
{
    /// <summary>
    /// The bind and the broadcast destination both use this port, so every instance sends and
    /// listens on the same number.
    /// </summary>
    public const int DiscoveryPort = 47704;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly int _transferPort;
    private readonly string _fingerprint;
    /// <summary>
    /// Non-null means started: Start checks it to ignore repeat calls, and Stop clears it so Start
    /// can run again.
    /// </summary>
    private CancellationTokenSource? _cts;
    private UdpClient? _udpClient;
    /// <summary>
    /// Keyed by peer device id, so repeated announcements from one peer overwrite its entry instead
    /// of adding duplicates.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DeviceInfo> _discovered = new();

    /// <summary>
    /// Raised from Task.Run loops, so handlers run on thread-pool threads, not on the thread that
    /// called Start.
    /// </summary>
    public event Action<IReadOnlyList<DeviceInfo>>? DevicesUpdated;

    public LanDiscoveryService(string deviceId, string deviceName, int transferPort, string fingerprint)
    {
        _deviceId = deviceId;
        _deviceName = deviceName;
        _transferPort = transferPort;
        _fingerprint = fingerprint;
    }

    public void Start()
    {
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        _udpClient = new UdpClient();
        // Set before Bind so the discovery port can be shared with other sockets that set the same
        // option.
        _udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // Si le port est pris, tout est libéré pour qu'un Start suivant puisse réessayer.
        try { _udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort)); }
        catch { Stop(); throw; }
        _udpClient.EnableBroadcast = true;

        // Both loops run detached and catch their own exceptions, so nothing awaits or observes
        // these tasks.
        _ = Task.Run(() => ListenLoopAsync(_cts.Token));
        _ = Task.Run(() => BroadcastLoopAsync(_cts.Token));
    }

    public IReadOnlyList<DeviceInfo> GetDiscoveredDevices()
    {
        // Stale peers are dropped when the list is read, on each packet and each broadcast.
        // Fifteen seconds is about five missed three-second broadcasts.
        var threshold = DateTime.UtcNow.AddSeconds(-15);
        foreach (var kvp in _discovered)
        {
            if (kvp.Value.LastSeenUtc < threshold)
                _discovered.TryRemove(kvp.Key, out _);
        }
        // Returns a copied list, so later dictionary changes do not alter what handlers received.
        return _discovered.Values.ToList();
    }

    private async Task BroadcastLoopAsync(CancellationToken ct)
    {
        // Built once per loop; these property names are the keys ListenLoopAsync looks up, and
        // Platform is always sent as Windows.
        var msg = new
        {
            Magic = "SOLNEZA_V1",
            DeviceId = _deviceId,
            DeviceName = _deviceName,
            Platform = DevicePlatform.Windows.ToString(),
            Port = _transferPort,
            Fingerprint = _fingerprint
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg));
        var endpoint = new IPEndPoint(IPAddress.Broadcast, DiscoveryPort);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The socket is null after Stop, and the send is skipped until the cancelled delay
                // ends the loop.
                if (_udpClient != null)
                    await _udpClient.SendAsync(bytes, bytes.Length, endpoint);
                // Sans ce rappel, un appareil parti resterait affiché tant qu'aucun paquet n'arrive.
                DevicesUpdated?.Invoke(GetDiscoveredDevices());
            }
            catch { }
            // Cancelling during the wait ends the loop at once instead of after up to three
            // seconds.
            try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _udpClient != null)
        {
            try
            {
                // The token lets Stop interrupt a pending receive, which lands in the
                // OperationCanceledException branch.
                var result = await _udpClient.ReceiveAsync(ct);
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(result.Buffer));
                var root = doc.RootElement;
                // Packets without the marker are skipped, and malformed JSON throws and is
                // swallowed by the general catch.
                if (!root.TryGetProperty("Magic", out var magic) || magic.GetString() != "SOLNEZA_V1")
                    continue;

                var id = root.GetProperty("DeviceId").GetString() ?? string.Empty;
                // Our own broadcasts arrive on the same port and are dropped here by id.
                if (id == _deviceId || string.IsNullOrEmpty(id)) continue;

                var name = root.GetProperty("DeviceName").GetString() ?? "Appareil inconnu";
                var platform = root.GetProperty("Platform").GetString() ?? "Android";
                // A missing DeviceName, Platform or Port throws, dropping the packet; only
                // Fingerprint is optional and defaults to empty.
                var port = root.GetProperty("Port").GetInt32();
                var fingerprint = root.TryGetProperty("Fingerprint", out var fp) ? fp.GetString() ?? string.Empty : string.Empty;

                var device = new DeviceInfo
                {
                    DeviceId = id,
                    DeviceName = name,
                    Platform = Enum.TryParse<DevicePlatform>(platform, true, out var p) ? p : DevicePlatform.Android,
                    IpAddress = result.RemoteEndPoint.Address.ToString(),
                    Port = port,
                    CertificateFingerprint = fingerprint,
                    LastSeenUtc = DateTime.UtcNow
                };
                // Replacing the entry refreshes LastSeenUtc for a peer seen again.
                _discovered[id] = device;
                // Fires on the listener task for every accepted packet, repeats included, and on
                // the broadcast task after each broadcast.
                DevicesUpdated?.Invoke(GetDiscoveredDevices());
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    public void Stop()
    {
        // Cancels first so both loops see the token, then disposes the socket to fail any pending
        // receive.
        _cts?.Cancel();
        _udpClient?.Dispose();
        _udpClient = null;
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Same as Stop, so a disposed instance can be started again.
    /// </summary>
    public void Dispose() => Stop();
}
