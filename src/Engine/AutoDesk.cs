using System.Text.Json;
using System.Windows.Threading;

namespace MultiCursor.Windows.Engine;

/// 자동화 커서(역할마다 하나)의 자리. 사람의 커서 목록에는 들지 않는다.
/// Perform 은 요청 하나를 규칙대로 거르고 Injector 로 건넨다.
public sealed class AutoDesk(CursorEngine engine, AppStore store, Dispatcher ui)
{
    public sealed class Mate
    {
        public int X, Y;
        public Target? Target;
        public Overlay Overlay = null!;
    }

    public AppStore Store { get; } = store;
    /// 역할 Id → 그 커서.
    public Dictionary<string, Mate> Live { get; } = [];
    /// 켜져 있으면 모든 동작을 거절한다.
    public bool Paused { get; set; }

    private readonly Dictionary<(string, nint), DateTime> shared = [];
    private readonly HashSet<(string, nint)> asked = [];

    /// Live 를 역할에 맞춘다: 새 역할엔 그 디자인의 커서, 지운 역할의 커서는 닫는다.
    public void Sync()
    {
        var roles = Store.State.AutoRoles;
        foreach (var id in Live.Keys.Where(id => roles.All(r => r.Id != id)).ToList())
        {
            Live[id].Overlay.Close();
            Live.Remove(id);
        }
        foreach (var role in roles)
        {
            if (!Live.TryGetValue(role.Id, out var mate))
            {
                Native.GetCursorPos(out var p);
                Live[role.Id] = mate = new Mate { X = p.X, Y = p.Y, Overlay = new Overlay() };
                mate.Overlay.Show();
            }
            mate.Overlay.ShowSkin(role.SkinId, 32);
            mate.Overlay.MoveTo(mate.X, mate.Y);
        }
    }

    /// {"cursor": 역할 이름, "t": to|peek|click|text|scroll, "x","y", "s", "amount"} → (상태, 본문). 200 이 아니면 본문에 why.
    public (int, object) Perform(JsonElement request)
    {
        Sync();
        var name = request.TryGetProperty("cursor", out var c) ? c.GetString() : null;
        var act = request.TryGetProperty("t", out var t) ? t.GetString() : null;
        var role = Store.State.AutoRoles.FirstOrDefault(r => r.Name == name);
        if (role == null) return (404, new { why = "unknownCursor" });
        if (Paused) return (403, new { why = "paused" });
        var mate = Live[role.Id];
        if (act == "to")
        {
            mate.X = request.GetProperty("x").GetInt32();
            mate.Y = request.GetProperty("y").GetInt32();
            mate.Overlay.MoveTo(mate.X, mate.Y);
            return (200, new { x = mate.X, y = mate.Y });
        }
        if (act == "peek")
        {
            var under = Injector.At(mate.X, mate.Y);
            return (200, new { x = mate.X, y = mate.Y, app = under?.App, window = under == null ? null : Native.TitleOf(under.Top) });
        }
        if (act is not ("click" or "text" or "scroll")) return (400, new { why = "unknownAct" });
        if (role.Rank == "watch") return (403, new { why = "watchOnly" });
        if (act == "click" && !role.CanClick) return (403, new { why = "noClick" });
        if (act == "text" && !role.CanType) return (403, new { why = "noType" });
        if (act == "scroll" && !role.CanScroll) return (403, new { why = "noScroll" });
        var target = act == "text" ? mate.Target : Injector.At(mate.X, mate.Y);
        if (target == null) return (409, new { why = "noTarget" });
        if (role.Apps.Count > 0 && !role.Apps.Contains(target.App, StringComparer.OrdinalIgnoreCase)) return (403, new { why = "app" });
        if (role.Display != null && !Native.Monitors().Any(m => m.Item1 == role.Display
                && mate.X >= m.Item2.Left && mate.X < m.Item2.Right && mate.Y >= m.Item2.Top && mate.Y < m.Item2.Bottom))
            return (403, new { why = "display" });
        var now = DateTime.Now;
        var key = (role.Id, target.Top);
        if (engine.Cursors.Any(h => h.Target?.Top == target.Top && now - h.LastUsed < TimeSpan.FromSeconds(2))
            && !(shared.TryGetValue(key, out var until) && until > now))
        {
            if (asked.Add(key))
                ui.BeginInvoke(() => new AgentPrompt(Store.State.Language == "en", Store.State.AiSeconds,
                    a => { if (a == AgentPrompt.Answer.Allow) shared[key] = DateTime.Now.AddMinutes(5); },
                    Store.State.Language == "en" ? $"{role.Name} wants to use this window" : $"{role.Name} 이(가) 이 창을 쓰려고 해요",
                    timeoutAllows: false).Show());
            return (409, new { why = "human" });
        }
        if (role.Rank == "assist" && Store.State.AutoRoles.Any(r => r.Rank == "lead" && Live.TryGetValue(r.Id, out var lead) && lead.Target?.Top == target.Top))
            return (409, new { why = "rank" });
        switch (act)
        {
            case "click":
                mate.Target = target;
                Injector.Click(target, mate.X, mate.Y);
                break;
            case "text":
                Injector.Type(target, request.TryGetProperty("s", out var s) ? s.GetString() ?? "" : "");
                break;
            default:
                Injector.Wheel(target, mate.X, mate.Y, request.TryGetProperty("amount", out var n) ? n.GetInt32() : -120);
                break;
        }
        return (200, new { ok = true });
    }
}
