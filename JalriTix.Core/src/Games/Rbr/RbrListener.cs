using System.Net;
using System.Net.Sockets;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// Receives RBR's UDP packets on the loopback port and feeds each one to the
/// run tracker.
/// </summary>
public sealed class RbrListener : IDisposable
{
    public const int DefaultPort = 29792;

    private readonly RbrRunTracker _tracker;
    private readonly CancellationTokenSource _cts = new();
    private UdpClient? _client;
    private Timer? _timer;

    public int Port { get; }
    public string? Error { get; private set; }
    public bool Listening => _client != null && Error == null;

    public RbrListener(RbrRunTracker tracker, int port = DefaultPort)
    {
        _tracker = tracker;
        Port = port;
    }

    public void Start()
    {
        try
        {
            var client = _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
            _ = Task.Run(() => ReceiveLoop(client, _cts.Token));
        }
        catch (SocketException ex)
        {
            Error = $"Could not listen on UDP port {Port}: {ex.Message}";
        }

        // One tick a second, so the tracker does not have to wait for the next
        // packet to notice time passing.
        _timer = new Timer(
            _ => _tracker.Tick(DateTime.UtcNow),
            null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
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
            catch (SocketException) { /* transient; keep listening */ }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _timer?.Dispose();
        _client?.Dispose();
        _client = null;
    }
}
