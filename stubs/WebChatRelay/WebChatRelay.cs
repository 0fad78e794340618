// Stand-in for the web chat relay: the maker's HTTPS server that web visitors' chat pages talk to and
// that ElleTix's web chat bridge (WebChatHost) polls for jobs. That server cannot be had here.
// It serves TLS on loopback, hands each visitor request typed on its command line to the bridge as a
// job on the bridge's next signed poll, checks every signature with the bridge's key file, and prints
// the reply the bridge posts back.
//
// Usage: mono WebChatRelay.exe --cert relay.pfx [--port 8443] [--key bridge.key]
// Then type one request a line: rooms | channels | join NAME ROOM | poll [ID] | say TEXT | leave [ID] | {raw JSON}
// (ROOM is a preset id such as en, or a listed room's full name; poll, say and leave without an id
// use the session of the last join).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace WebChatRelay;

/// <summary>The relay's side of the bridge protocol: a job queue, the signed GET poll and the signed POST reply.</summary>
internal sealed class Relay(byte[] key)
{
    private readonly object gate = new();
    private readonly Queue<(string Id, string Body)> waiting = [];
    private readonly Dictionary<string, TaskCompletionSource<(int Status, string Body)>> asked = [];
    private readonly Dictionary<string, string[]> batches = [];
    private int jobs;

    /// <summary>How long a poll is held open while no job waits; under the bridge's 5 s request timeout.</summary>
    public TimeSpan Hold { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Queues one visitor request (the JSON chat request) and returns the bridge's reply to it.</summary>
    public Task<(int Status, string Body)> AskAsync(string request)
    {
        TaskCompletionSource<(int, string)> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (gate)
        {
            string id = "j" + ++jobs;
            asked[id] = reply;
            waiting.Enqueue((id, request));
        }
        return reply.Task;
    }

    /// <summary>Answers one request from the bridge: GET takes up to `limit` jobs, POST carries their results.</summary>
    public async Task<(int Status, string Body)> HandleAsync(string method, string target, Func<string, string?> header, byte[] body)
    {
        string path = target.Split('?')[0];
        if (method == "GET")
        {
            var query = System.Web.HttpUtility.ParseQueryString(target.Length > path.Length ? target[(path.Length + 1)..] : "");
            string? nonce = query["token"], timestamp = query["timestamp"];
            if (nonce is null || !long.TryParse(timestamp, out long seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300
                || !Signed($"GET\n{target}\n{timestamp}\n{nonce}", header("X-Bridge-Signature")))
                return Refused("GET");
            int limit = int.TryParse(query["limit"], out int value) ? Math.Max(1, value) : 1;
            // Held open until a job waits, so a visitor's request does not sit out the bridge's 3-4.5 s pause.
            for (DateTime until = DateTime.UtcNow + Hold; DateTime.UtcNow < until && Waiting == 0;) await Task.Delay(50);
            List<(string Id, string Body)> batch = [];
            lock (gate)
            {
                while (batch.Count < limit && waiting.Count > 0) batch.Add(waiting.Dequeue());
                if (batch.Count > 0) batches[nonce] = [.. batch.Select(job => job.Id)];
            }
            if (batch.Count == 0) return (204, "");
            return (200, JsonSerializer.Serialize(new { jobs = batch.Select(job => new { id = job.Id, body = job.Body }) }));
        }
        if (method == "POST")
        {
            string? nonce = header("X-Bridge-Nonce");
            string hash = Hex(SHA256.Create().ComputeHash(body));
            string[]? ids;
            // The POST is tied to the poll that handed out the jobs through that poll's nonce.
            lock (gate) if (nonce is null || !batches.TryGetValue(nonce, out ids)) ids = null;
            if (ids is null || !Signed($"POST\n{path}\n{hash}\n{nonce}", header("X-Bridge-Signature"))) return Refused("POST");
            lock (gate) batches.Remove(nonce!);
            using JsonDocument document = JsonDocument.Parse(body);
            foreach (JsonElement result in document.RootElement.GetProperty("results").EnumerateArray())
            {
                string id = result.GetProperty("Id").GetString()!;
                TaskCompletionSource<(int, string)>? reply;
                lock (gate) if (asked.TryGetValue(id, out reply)) asked.Remove(id);
                reply?.TrySetResult((result.GetProperty("Status").GetInt32(), result.GetProperty("Body").GetRawText()));
            }
            return (200, "{}");
        }
        return (405, "{\"error\":\"GET or POST only.\"}");
    }

    private int Waiting { get { lock (gate) return waiting.Count; } }

    private static (int, string) Refused(string method)
    {
        Console.Error.WriteLine($"Refused a {method} whose signature does not match the key.");
        return (401, "{\"error\":\"Bad signature.\"}");
    }

    private bool Signed(string text, string? signature)
    {
        using HMACSHA256 mac = new(key);
        return signature == Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(value => value.ToString("x2")));
}

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        int port = 8443;
        string? certificate = null, password = "", keyPath = "bridge.key";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--cert") certificate = args[i + 1];
            else if (args[i] == "--cert-password") password = args[i + 1];
            else if (args[i] == "--key") keyPath = args[i + 1];
        }
        if (certificate is null) { Console.Error.WriteLine("Usage: WebChatRelay.exe --cert relay.pfx [--cert-password P] [--port 8443] [--key bridge.key]"); return 1; }
        // The bridge and the relay share one secret: base64 text in the key file, made here when missing.
        if (!File.Exists(keyPath))
        {
            byte[] secret = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            File.WriteAllText(keyPath, Convert.ToBase64String(secret));
        }
        Relay relay = new(Convert.FromBase64String(File.ReadAllText(keyPath).Trim()));
        X509Certificate2 tls = new(certificate, password);
        TcpListener listener = new(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Relay at https://localhost:{port}/webchat/gateway-bridge.php");
        Console.WriteLine($"Start ElleTix with ELLETIX_WEB_CHAT_RELAY=https://localhost:{port}/webchat/gateway-bridge.php ELLETIX_WEB_CHAT_KEY_FILE={Path.GetFullPath(keyPath)}");
        Console.WriteLine("Requests: rooms | channels | join NAME ROOM | poll [ID] | say TEXT | leave [ID] | {raw JSON}");
        _ = Task.Run(async () => { while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(), tls, relay); });
        string session = "";
        while (Console.ReadLine() is { } line)
        {
            string[] words = line.Trim().Split([' '], 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string request = words[0] switch
            {
                "join" => Json(new { action = "join", name = words.ElementAtOrDefault(1), room = words.ElementAtOrDefault(2) }),
                "say" => Json(new { action = "poll", id = session, messages = new[] { line.Trim()[3..].Trim() } }),
                "poll" or "leave" => Json(new { action = words[0], id = words.ElementAtOrDefault(1) ?? session }),
                _ when line.TrimStart().StartsWith("{") => line,
                _ => Json(new { action = words[0] })
            };
            _ = Task.Run(async () =>
            {
                var (status, body) = await relay.AskAsync(request);
                if (words[0] == "join" && status == 200) session = JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
                Console.WriteLine($"{words[0]} -> {status} {body}");
            });
        }
        return 0;
    }

    private static string Json(object value) => JsonSerializer.Serialize(value);

    /// <summary>One HTTP/1.1 request over TLS, answered and closed.</summary>
    private static async Task ServeAsync(TcpClient client, X509Certificate2 certificate, Relay relay)
    {
        using (client)
        try
        {
            using SslStream tls = new(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
            byte[] buffer = new byte[65536];
            int count = 0, end;
            while ((end = Encoding.ASCII.GetString(buffer, 0, count).IndexOf("\r\n\r\n", StringComparison.Ordinal)) < 0)
            {
                int read = count < buffer.Length ? await tls.ReadAsync(buffer, count, buffer.Length - count) : 0;
                if (read == 0) return;
                count += read;
            }
            string[] lines = Encoding.ASCII.GetString(buffer, 0, end).Split(["\r\n"], StringSplitOptions.None);
            string[] start = lines[0].Split(' ');
            Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1)) if (line.IndexOf(':') is > 0 and var colon) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            int length = headers.TryGetValue("Content-Length", out string? text) ? int.Parse(text) : 0;
            if (length > buffer.Length - end - 4) return;
            if (headers.TryGetValue("Expect", out string? expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase) && count < end + 4 + length)
                await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
            while (count < end + 4 + length)
            {
                int read = await tls.ReadAsync(buffer, count, end + 4 + length - count);
                if (read == 0) return;
                count += read;
            }
            var (status, body) = await relay.HandleAsync(start[0], start[1], name => headers.TryGetValue(name, out string? value) ? value : null, buffer.Skip(end + 4).Take(length).ToArray());
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
            await tls.WriteAsync(head, 0, head.Length);
            await tls.WriteAsync(content, 0, content.Length);
        }
        catch (Exception error) when (error is IOException or AuthenticationException or SocketException or FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            Console.Error.WriteLine("Relay request failed: " + error.Message);
        }
    }
}
