using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace MultiCursor.Windows.Engine;

/// Store 의 알림판. 돈은 아무것도 받지 않는다 —
/// 체크아웃을 열기만 하고, 결과는 서명된 다짐판으로만 받는다. 연결이 없어도
/// 앱은 그대로 돈다(체험은 로컬).
public sealed class StoreApi(AppStore store)
{
    /// <summary>
    /// Trial length in days; Pass() reports "trial" while fewer whole days than this have passed
    /// since TrialStart, and "expired" from this many on.
    /// </summary>
    public const int TrialDays = 14;

    /// <summary>
    /// One shared client for every store call, so a request that gets no answer gives up after 15
    /// seconds instead of hanging the caller.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    // store-url.txt를 굽지 않으면 null — 설정에도 주소가 없으면 어떤 주소로도 보내지 않는다.
    private static readonly string? Baked = ReadBaked();
    private static string? ReadBaked()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "store-url.txt");
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }
    public Uri? Base
    {
        get
        {
            // http 는 로컬(127.0.0.1)만 — 매장은 반드시 https.
            var raw = store.State.StoreUrl ?? Baked;
            if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw.TrimEnd('/') + "/", UriKind.Absolute, out var u))
                return null;
            // Any other scheme or host gives null, which every caller treats as having no store at
            // all.
            return u.Scheme == "https" || (u.Scheme == "http" && u.Host == "127.0.0.1") ? u : null;
        }
    }

    private async Task<JsonElement> Call(string path, object? body = null)
    {
        var at = Base ?? throw new InvalidOperationException("noServer");
        using var res = body == null
            ? await Http.GetAsync(new Uri(at, path))
            : await Http.PostAsJsonAsync(new Uri(at, path), body);
        // The body is parsed whatever the HTTP status, so an error page that is not JSON surfaces
        // as JsonException, which the callers catch.
        var d = JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
        var okProp = d.TryGetProperty("ok", out var okVal);
        // A reply without "ok", or with "ok": false, becomes InvalidOperationException carrying
        // the server's "why", so callers can match on the reason text.
        if (!okProp || !okVal.GetBoolean())
            throw new InvalidOperationException(d.TryGetProperty("why", out var why) ? why.GetString()! : "unknown");
        return d;
    }

    /// 결제 창을 열 자료 — orderId, 찾아갈 때 쓸 claimKey, 결제 주소(payUrl).
    public async Task<(string orderId, string claimKey, string payUrl)> Checkout(string item)
    {
        var p = store.State;
        var d = await Call("api/checkout", new { item, email = p.BillingEmail, name = p.BillingName, country = p.BillingCountry });
        return (d.GetProperty("orderId").GetString()!, d.GetProperty("claimKey").GetString()!, d.GetProperty("payUrl").GetString()!);
    }

    /// 구매 창이 부르는 꼴 — 이메일을 남기고 위로 넘긴다.
    public async Task<(string Order, string PollToken, string Checkout)> Checkout(string item, string email, CancellationToken ct)
    {
        store.State.BillingEmail = email;
        return await Checkout(item).WaitAsync(ct);
    }

    /// 결제가 닿을 때까지 두고 본다. 들어온 다짐판은 넣고 그 본문을, 없으면 null.
    public async Task<License.Body?> Poll(string orderId, string key, CancellationToken ct, int seconds = 3)
    {
        // At most 400 polls; at the default 3 seconds that is about 20 minutes before giving up
        // with null.
        for (var i = 0; i < 400 && !ct.IsCancellationRequested; i++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct); }
            catch (OperationCanceledException) { return null; }
            try
            {
                // A failed or unreachable poll falls to the catch below and the loop keeps going,
                // so a brief outage does not end the wait.
                var d = await Call($"api/claim?id={Uri.EscapeDataString(orderId)}&key={Uri.EscapeDataString(key)}");
                if (d.GetProperty("status").GetString() == "paid")
                {
                    var license = d.GetProperty("license").GetString() ?? "";
                    return Add(license) ? License.Verify(license) : null;
                }
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
            {
                // 연결이 끊겨도 결제는 남는다 — 이메일 복구가 빈틈을 막는다.
                continue;
            }
        }
        return null;
    }

    /// 결제 다음에 생긴 다짐판 + 같은 이메일의 예전 결제분까지 챙긴다.
    public async Task<int?> Restore(string email, string? orderId)
    {
        try
        {
            var d = await Call("api/restore", new { email, orderId });
            // Count only returns licenses Add accepted; ones that fail verification are skipped,
            // and ones already held still count because Add returns true for them.
            var count = d.GetProperty("licenses").EnumerateArray()
                .Count(l => Add(l.GetString() ?? ""));
            return count;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // null means the store could not be reached or refused; 0 means it answered but
            // nothing usable came back.
            return null; // 닿지 못함
        }
    }

    /// <summary>
    /// Credits left in a pack are n minus the "skin:" licenses sharing its OrderId, floored at 0;
    /// "credits:5" with two skins from that order leaves 3.
    /// </summary>
    public List<(License.Body body, int left)> CreditPacks()
    {
        var all = store.State.Licenses.Select(License.Verify).OfType<License.Body>().ToList();
        // Only "credits:<n>" items with a numeric n count as packs; b.Item[8..] is the text after
        // the 8-character "credits:" prefix.
        return all.Where(b => b.Item.StartsWith("credits:") && int.TryParse(b.Item[8..], out _))
            .Select(b => (b, Math.Max(0, int.Parse(b.Item[8..])
                - all.Count(x => x.OrderId == b.OrderId && x.Item.StartsWith("skin:")))))
            .ToList();
    }
    public int CreditsLeft => CreditPacks().Sum(p => p.left);

    public async Task<bool> Redeem(string skin)
    {
        // Takes the first pack with credits left; when every pack is used up, the default tuple's
        // body is null and the call is not made.
        var pack = CreditPacks().FirstOrDefault(p => p.left > 0).body;
        if (pack == null) return false;
        try
        {
            var d = await Call("api/redeem", new { orderId = pack.OrderId, email = pack.Email, skin });
            return Add(d.GetProperty("license").GetString() ?? "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        { return false; }
    }

    public (string token, DateTime until)? LatestPass()
    {
        (string token, DateTime until)? best = null;
        foreach (var t in store.State.Licenses)
        {
            if (License.Verify(t) is not { } b || !b.Item.StartsWith("pass:")) continue;
            // A pass whose Until does not parse is ignored, not treated as endless.
            if (!DateTime.TryParse(b.Until, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var until)) continue;
            if (best == null || until > best.Value.until) best = (t, until);
        }
        return best;
    }

    public PassInfo Pass()
    {
        // With no usable store address there is no trial clock at all; the app reports "open".
        if (Base == null) return new PassInfo("open", 0, null);
        if (LatestPass() is (_, var until) && until > DateTime.UtcNow)
            return new PassInfo("active", 0, until);
        var p = store.State;
        // The trial starts on the first call made without an active pass and is written into
        // state, so later calls count from that same moment.
        p.TrialStart ??= DateTime.UtcNow;
        // Whole days, rounded down: 13.9 days still counts as 13, leaving 1 day of trial.
        var days = (int)(DateTime.UtcNow - p.TrialStart.Value).TotalDays;
        return days >= TrialDays
            ? new PassInfo("expired", 0, null)
            : new PassInfo("trial", TrialDays - days, null);
    }

    /// 업데이트가 있으면 내려받아 준비해 둔다.
    /// 쓸 게 없으면(최신이거나 다짐판이 없으면) null — 오류가 아니다.
    public async Task<string?> CheckUpdate()
    {
        // Only a holder of a verified pass can ask for updates; with none this returns null
        // without contacting the store.
        if (LatestPass() is not (var token, _)) return null;
        try
        {
            var d = await Call("api/update", new { license = token, platform = "win" });
            if (!d.TryGetProperty("manifest", out var m)) return null;
            return await Updater.Prepare(m.GetString()!, d.GetProperty("sig").GetString()!);
        }
        catch (InvalidOperationException ex) when (ex.Message == "revoked")
        {
            // 물러난 다짐판이다 — 두면 검사를 부를 때마다 막힌다. 버린다.
            store.State.Licenses.Remove(token);
            return null;
        }
        catch (Updater.Refused r) when (r.Why == "notNewer") { return null; } // 최신 — 쓸 일이 없다
    }

    /// 들어온 다짐판을 넣는다. 형식이 틀리면 넣지 않고 false.
    public bool Add(string license)
    {
        if (License.Verify(license) == null) return false;
        // Duplicates are not stored twice, but an already-held license still returns true.
        if (!store.State.Licenses.Contains(license)) store.State.Licenses.Add(license);
        return true;
    }

    public async Task<JsonElement> Order(string id) => await Call($"api/order?id={Uri.EscapeDataString(id)}");
}
