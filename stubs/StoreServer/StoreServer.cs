// 매장 서버의 대역(stand-in). 진짜 매장은 만든 곳의 결제·라이선스 서비스라 여기서 다시 만들지 않는다.
// 아무것도 청구하지 않고 서명할 열쇠도 없다: 주문은 늘 미결제이고, 시험이 직접 MarkPaid 를 불러야만
// 결제된 것이 되며, 그 주문의 라이선스에는 올바른 서명이 없어 앱이 거절한다.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StoreServer;

public sealed class Store : IDisposable
{
    private sealed record Order(string Id, string Key, string Item, string Email)
    {
        public bool Paid;
    }

    private readonly Dictionary<string, Order> orders = [];
    private readonly HttpListener listener = new();

    /// 끝이 "/" 인 주소, 예: http://127.0.0.1:5080/
    public string Address { get; }

    public Store(string address)
    {
        Address = address.TrimEnd('/') + "/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Serve();
    }

    /// 비어 있는 loopback 포트에서 띄운다(시험용).
    public static Store OnFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new Store($"http://{IPAddress.Loopback}:{port}/");
    }

    /// 시험만 부르는 것: 그 주문을 결제된 것으로 한다.
    public void MarkPaid(string orderId)
    {
        lock (orders) orders[orderId].Paid = true;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            var q = ctx.Request.QueryString;
            var body = ctx.Request.HasEntityBody
                ? JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync()).RootElement
                : default;
            string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            var path = ctx.Request.Url!.AbsolutePath.Trim('/');
            if (path == "pay")
            {
                await Reply(ctx, "text/html", "<html><body><p>Store stand-in: nothing is charged here.</p></body></html>");
                continue;
            }
            object answer;
            lock (orders)
                answer = path switch
                {
                    "api/checkout" => Checkout(Field("item"), Field("email")),
                    "api/claim" => orders.TryGetValue(q["id"] ?? "", out var o) && o.Key == q["key"]
                        ? o.Paid ? new { ok = true, status = "paid", license = Unsigned(o) } : new { ok = true, status = "pending" }
                        : new { ok = false, why = "notFound" },
                    "api/restore" => orders.Values.Where(x => x.Paid && x.Email == Field("email")).ToList() is { Count: > 0 } paid
                                     && paid.Any(x => x.Id == Field("orderId") || Field("orderId") == "")
                        ? new { ok = true, licenses = paid.Select(Unsigned).ToArray() }
                        : new { ok = false, why = "notFound" },
                    "api/order" => orders.TryGetValue(q["id"] ?? "", out var o)
                        ? new { ok = true, status = o.Paid ? "paid" : "pending" }
                        : new { ok = false, why = "notFound" },
                    "api/redeem" or "api/update" => new { ok = false, why = "notAvailable" },
                    _ => new { ok = false, why = "notFound" }
                };
            await Reply(ctx, "application/json", JsonSerializer.Serialize(answer));
        }
    }

    private object Checkout(string item, string email)
    {
        var o = new Order(Guid.NewGuid().ToString("n"), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), item, email);
        orders[o.Id] = o;
        return new { ok = true, orderId = o.Id, claimKey = o.Key, payUrl = $"{Address}pay?id={o.Id}" };
    }

    /// 본문은 앱이 읽는 꼴 그대로지만 서명 자리는 아무 바이트다.
    private static string Unsigned(Order o)
        => B64(JsonSerializer.SerializeToUtf8Bytes(new { item = o.Item, orderId = o.Id, email = o.Email, until = DateTime.UtcNow.AddYears(1).ToString("O") }))
           + "." + B64(RandomNumberGenerator.GetBytes(64));

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static async Task Reply(HttpListenerContext ctx, string type, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.ContentType = type + "; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: StoreServer http://127.0.0.1:<port>/");
            return;
        }
        using var store = new Store(args[0]);
        Console.WriteLine($"Store stand-in at {store.Address} (nothing is charged). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
