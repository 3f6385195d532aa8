using System.Net;
using System.Net.Sockets;

namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Listens for WRC's UDP telemetry and feeds it to a tracker. A UdpClient stays alive all the while.
/// </summary>
public sealed class WrcListener : IDisposable
{
    public const int DefaultUpdatePort = 29790;       // session_update
    public const int DefaultEventPort = 29791;        // session_start / session_end

    public int UpdatePort { get; }
    public int EventPort { get; }
    public string? Error { get; private set; }
    public bool Listening => _clients.Count > 0 && Error is null;

    private readonly WrcRunTracker _tracker;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<UdpClient> _clients = new();
    private System.Threading.Timer? _timer;

    public WrcListener(WrcRunTracker tracker, int updatePort = DefaultUpdatePort, int eventPort = DefaultEventPort)
    {
        _tracker = tracker;
        UpdatePort = updatePort;
        EventPort = eventPort;
    }

    public void Start()
    {
        // Same machine only, port numbers are the game's own.
        foreach (var port in new[] { UpdatePort, EventPort }.Distinct())
        {
            try
            {
                var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                _clients.Add(client);
                _ = Task.Run(() => ReceiveLoop(client, _cts.Token));
            }
            catch (SocketException ex)
            {
                Error = $"Could not listen on UDP port {port}: {ex.Message}";
            }
        }

        // Ticks once a second so the tracker sees time pass between datagrams.
        _timer = new System.Threading.Timer(_ => _tracker.Tick(DateTime.UtcNow), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private async Task ReceiveLoop(UdpClient client, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await client.ReceiveAsync(ct);
                _tracker.Handle(result.Buffer, DateTime.UtcNow);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { /* keep listening */ }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _timer?.Dispose();
        foreach (var c in _clients) c.Dispose();
        _clients.Clear();
    }
}
