using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace MultiCursor.Windows.Engine;

/// 에이전트 프로그램이 자동화 커서를 부리는 창구. 이 컴퓨터(127.0.0.1)에서만 받고,
/// 실행마다 새 열쇠(Token)를 만들어 주소와 함께 agent.json 에 남긴다.
public sealed class AgentServer(AutoDesk desk, Dispatcher ui)
{
    public sealed record Request(string Method, string Path, Dictionary<string, string> Headers, string Body);

    public string Token { get; } = RandomNumberGenerator.GetHexString(32, true);
    public string? Address { get; private set; }

    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        Directory.CreateDirectory(AppStore.Folder);
        File.WriteAllText(Path.Combine(AppStore.Folder, "agent.json"), JsonSerializer.Serialize(new { url = Address, token = Token }));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var data = new List<byte>();
            var buffer = new byte[8192];
            // 머리가 끝나고 Content-Length 만큼 본문이 올 때까지 읽는다.
            while (true)
            {
                var n = await stream.ReadAsync(buffer);
                if (n == 0) break;
                data.AddRange(buffer.AsSpan(0, n).ToArray());
                var text = Encoding.UTF8.GetString(data.ToArray());
                var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end < 0) continue;
                var length = Parse(data.ToArray()).Headers.TryGetValue("Content-Length", out var l) && int.TryParse(l, out var v) ? v : 0;
                if (data.Count - Encoding.UTF8.GetByteCount(text[..(end + 4)]) >= length) break;
            }
            var (status, body) = ui.Invoke(() => Answer(Parse(data.ToArray())));
            var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(json);
        }
    }

    /// 평범한 HTTP 요청 하나를 가른다.
    public static Request Parse(byte[] raw)
    {
        var text = Encoding.UTF8.GetString(raw);
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lines = (end < 0 ? text : text[..end]).Split("\r\n");
        var first = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
            if (line.IndexOf(':') is var colon and > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        return new Request(first[0], first.Length > 1 ? first[1] : "", headers, end < 0 ? "" : text[(end + 4)..]);
    }

    /// 열쇠가 틀리거나 브라우저(Origin)에서 온 요청은 401.
    public (int, object) Answer(Request r)
    {
        if (!r.Headers.TryGetValue("Authorization", out var auth) || auth != "Bearer " + Token || r.Headers.ContainsKey("Origin"))
            return (401, new { why = "unauthorized" });
        if (r.Method == "GET" && r.Path == "/v1/cursors")
        {
            desk.Sync();
            return (200, desk.Store.State.AutoRoles.Select(role => (role, mate: desk.Live[role.Id]))
                .Select(p => new { name = p.role.Name, rank = p.role.Rank, x = p.mate.X, y = p.mate.Y, app = p.mate.Target?.App }).ToList());
        }
        if (r.Method == "POST" && r.Path == "/v1/act")
        {
            try { using var request = JsonDocument.Parse(r.Body); return desk.Perform(request.RootElement); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
            { return (400, new { why = "badRequest" }); }
        }
        return (404, new { why = "notFound" });
    }
}
