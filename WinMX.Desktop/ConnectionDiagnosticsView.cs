/*
 * Builds a diagnostics panel that reads connection state through caller-supplied delegates and
 * runs a peer cache fetch, local TCP and UDP port tests and a router mapping inspection. It shows
 * the results as a plain-text report in a read-only text box. The constructor's local variables
 * are shared by the click handlers and the local Refresh function, so results from the latest run
 * stay visible across later refreshes. Refresh rereads preferences, legacy port settings and the
 * live snapshot on every call and rebuilds the report. Disposing the view cancels the shared token
 * source handed to the checks.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using WinMX.Core;

namespace WinMX.Desktop;

internal sealed class ConnectionDiagnosticsView : UserControl
{
    /// <summary>
    /// Live figures that Refresh prints; a zero Tcp or Udp port is reported as not listening, and a
    /// null timestamp or uptime prints as not observed or Offline.
    /// </summary>
    internal sealed record Snapshot(
        string Connection,
        string Username,
        string Speed,
        uint Files,
        int Uploads,
        ushort Tcp,
        ushort Udp,
        DateTimeOffset? LastTcp,
        DateTimeOffset? LastUdp,
        TimeSpan? Uptime);

    private readonly TextBox result = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        AccessibleName = "Connection diagnostic results"
    };

    private readonly Button run = new()
    {
        Text = "Run checks",
        AutoSize = true
    };

    /// <summary>
    /// Owned by the view: cancelled and disposed in the Disposed handler, and its token reaches
    /// each asynchronous check.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Last text built by Refresh; the copy button rebuilds it before copying.
    /// </summary>
    private string report = "";

    internal ConnectionDiagnosticsView(Func<Snapshot> connection, Func<ClientPreferences> preferences)
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(16);

        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true
        };
        var copy = new Button { Text = "Copy diagnostic report", AutoSize = true };
        controls.Controls.AddRange([run, copy]);
        // WinForms docks children from the end of the collection backward, so the top-docked
        // button row claims its strip first and the text box fills what remains.
        Controls.Add(result);
        Controls.Add(controls);

        // Remembered results are evidence from this session, never proof that a mapping still exists.
        string lastCacheResult = "Peer cache has not been checked.";
        // Item1 is the router TCP line and Item2 the UDP line.
        var router = ("run checks to inspect", "run checks to inspect");
        (ushort Port, bool Accepted)? tcpCheck = null;
        (ushort Port, bool Accepted)? udpCheck = null;

        // Rebuilding on show picks up snapshot and settings changes made while hidden.
        VisibleChanged += (_, _) =>
        {
            if (Visible) Refresh(lastCacheResult);
        };

        run.Click += async (_, _) =>
        {
            // Blocks overlapping runs; the finally block re-enables it unless the view was
            // disposed meanwhile.
            run.Enabled = false;
            // Read once here: the source is disposed with the view, and its Token then throws.
            var cancel = lifetime.Token;
            Refresh("Checking the peer cache and router mapping table…");
            var configured = preferences();
            var fallback = IncomingPortSettings.LoadLegacy();
            var live = connection();
            // The port tests and router inspection start before the cache fetch is awaited, so
            // they run during its up-to-six-second wait.
            var tcpTest = WinMX.Core.IncomingPortDiagnostics.CheckTcpAsync(live.Tcp, lifetime.Token);
            var udpTest = WinMX.Core.IncomingPortDiagnostics.CheckUdpAsync(live.Udp, lifetime.Token);
            var routerTest = Task.Run(() =>
            {
                // The router is inspected for the configured ports, falling back to the legacy
                // settings when a preference is null, not for the live listening ports.
                int router_tcp = configured.IncomingTcpPort ?? fallback.Tcp;
                int router_udp = configured.IncomingUdpPort ?? fallback.Udp;
                return UpnpPortMappings.Inspect(router_tcp, router_udp);
            });
            try
            {
                try
                {
                    var cache = PeerCacheSettings.Load();
                    // Linked so that either disposal or the six-second limit cancels the fetch;
                    // both arrive as OperationCanceledException and are reported as a timeout.
                    using var cacheTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    cacheTimeout.CancelAfter(TimeSpan.FromSeconds(6));
                    var peers = await PeerCacheClient.FetchAsync(cache.Host, cache.SecondaryTcpPort, cacheTimeout.Token);
                    // The view may have been closed during the await, and Refresh would then write
                    // to a disposed text box.
                    if (!IsDisposed) Refresh($"Peer cache {cache.Host}:{cache.SecondaryTcpPort} replied over TCP with {peers.Count} peer entries.");
                }
                catch (OperationCanceledException)
                {
                    if (!IsDisposed) Refresh("The peer cache check timed out.");
                }
                catch (Exception ex) when (ex is IOException or SocketException or ArgumentException or UnauthorizedAccessException)
                {
                    if (!IsDisposed) Refresh($"Peer cache check failed. {ex.Message}");
                }
            }
            finally
            {
                try
                {
                    // Each result is stored with the port it tested, so DescribeLocal ignores it
                    // once the live port differs.
                    tcpCheck = (live.Tcp, await tcpTest);
                    udpCheck = (live.Udp, await udpTest);
                    // WaitAsync limits only this wait to five seconds; the inspection task itself
                    // keeps running after a TimeoutException.
                    router = await routerTest.WaitAsync(TimeSpan.FromSeconds(5), cancel);
                }
                catch (TimeoutException)
                {
                    router = ("router check timed out", "router check timed out");
                }
                catch (OperationCanceledException)
                {
                }
                if (!IsDisposed)
                {
                    // Repeats the stored cache line while redrawing with the new port and router
                    // results.
                    Refresh(lastCacheResult);
                    run.Enabled = true;
                }
            }
        };
        copy.Click += (_, _) =>
        {
            Refresh(lastCacheResult);
            try { Clipboard.SetText(report); }
            catch (ExternalException)
            {
                MessageBox.Show(this, "The clipboard is busy. Try again.",
                    "Connection Diagnostics");
            }
        };
        Disposed += (_, _) =>
        {
            lifetime.Cancel();
            lifetime.Dispose();
        };
        Refresh(lastCacheResult);

        // Example: enabled, port 5000 and test (5000, true) gives "Port 5000 · Passed"; a test
        // stored for 4000 gives "Port 5000 · run checks".
        static string DescribeLocal(bool enabled, ushort port,
            (ushort Port, bool Accepted)? test)
        {
            if (!enabled) return "Skipped · disabled in Settings";
            if (port == 0) return "Failed · ElleTix is not listening";
            return test is { Port: var tested, Accepted: var accepted } && tested == port
                ? accepted ? $"Port {port} · Passed"
                    : $"Port {port} · Failed to answer locally"
                : $"Port {port} · run checks";
        }
        static string DescribeEvidence(DateTimeOffset? evidence) => evidence is { } seen
            ? $"Observed at {seen.ToLocalTime():g}"
            : "Not observed this session";
        // Stores the cache line so visibility changes and copying repeat it instead of resetting
        // it.
        void Refresh(string cacheResult)
        {
            lastCacheResult = cacheResult;
            var configured = preferences();
            var fallback = IncomingPortSettings.LoadLegacy();
            var stats = connection();
            // Uptime uses d.hh:mm:ss, so one day, two hours, three minutes and four seconds prints
            // as 1.02:03:04.
            report = string.Join(Environment.NewLine,
                "ElleTix Connection Diagnostics",
                $"Connection  {stats.Connection}",
                "Build  ElleTix v1.0 Preview 23",
                $"Connection uptime  {(stats.Uptime is { } up ? up.ToString(@"d\.hh\:mm\:ss") : "Offline")}",
                $"Username  {stats.Username}",
                $"Advertised speed  {stats.Speed}",
                $"Shared files  {stats.Files:N0}",
                $"Active uploads  {stats.Uploads:N0}",
                "",
                cacheResult,
                "",
                "Incoming TCP  " + (configured.TcpEnabled
                    ? $"port {(configured.IncomingTcpPort ?? fallback.Tcp)} configured"
                    : "disabled"),
                "Incoming UDP  " + (configured.UdpEnabled
                    ? $"port {(configured.IncomingUdpPort ?? fallback.Udp)} configured"
                    : "disabled"),
                "TCP local test  " + DescribeLocal(configured.TcpEnabled, stats.Tcp, tcpCheck),
                "UDP local test  " + DescribeLocal(configured.UdpEnabled, stats.Udp, udpCheck),
                "TCP public peer traffic  " + DescribeEvidence(stats.LastTcp),
                "UDP public peer traffic  " + DescribeEvidence(stats.LastUdp),
                "Router TCP  " + router.Item1,
                "Router UDP  " + router.Item2,
                "Local tests check only this computer. Router mappings do not prove firewall access. A test from another LAN device or from the internet checks a different path.");
            result.Text = report;
        }
    }
    internal void ApplyTheme()
    {
        FileListTheme.ApplyControls(this);
        // With native controls the text box keeps its system colours; otherwise it takes the theme
        // background explicitly.
        if (!FileListTheme.NativeControls) result.BackColor = FileListTheme.Background;
    }
}
