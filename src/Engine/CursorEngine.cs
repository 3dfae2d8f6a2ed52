using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace MultiCursor.Windows.Engine;

/// 한 화면에 커서 여럿. 저수준 훅으로 사람의 입력을 받아, 불렀을 때는 지금 커서가 고른 창에 건넨다.
/// 다른 프로그램이 넣은 입력(injected)은 AI 의 것으로 보고 허락 규칙에 맡긴다.
public sealed class CursorEngine
{
    private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_MOUSEWHEEL = 0x020A;
    private const uint VK_BACK = 0x08, VK_RETURN = 0x0D, VK_ESCAPE = 0x1B, VK_HANGUL = 0x15;

    public sealed class Cursor
    {
        public string Id = "";
        public int X, Y;
        public Target? Target;
        public Overlay Overlay = null!;
        public DateTime LastUsed;
    }

    /// AI 입력 하나: 자리, 때, 종류, 막혔는가.
    public sealed record AiEvent(int X, int Y, DateTime At, string Kind, bool Blocked);

    public static CursorEngine Current { get; private set; } = null!;
    public AppStore Store { get; }
    public List<Cursor> Cursors { get; } = [];
    public Cursor? Active { get; private set; }
    public bool Summoned { get; private set; }
    /// 켜져 있으면 글쇠를 두벌식 한글로 모은다.
    public bool Korean { get; set; }
    public bool AiPending { get; private set; }
    public int OwnedButtons => ownedButtons.Count;
    public int SwallowedKeys => swallowedKeys.Count;
    /// 엔진이 스스로 커서를 더하거나 지웠을 때.
    public event Action? Changed;

    private readonly Dispatcher ui = Dispatcher.CurrentDispatcher;
    private readonly Hangul composer = new();
    private readonly HashSet<uint> down = [], swallowedKeys = [];
    private readonly HashSet<int> ownedButtons = [];
    private readonly List<AiEvent> events = [];
    private Native.POINT anchor;
    private DateTime lastHuman;
    private nint keyHook, mouseHook;
    private Native.HookProc? keyProc, mouseProc;
    private string aiMode = "ask";
    private int aiSeconds = 15;
    private bool aiTimeoutAllows, aiAllowed;
    private DateTime aiBlockedUntil;
    private AgentPrompt? prompt;
    private Overlay? aiOverlay;

    public CursorEngine(AppStore store)
    {
        Current = this;
        Store = store;
        Refresh();
    }

    private bool Ctrl => down.Overlaps([0x11, 0xA2, 0xA3]);
    private bool Alt => down.Overlaps([0x12, 0xA4, 0xA5]);
    private bool Shift => down.Overlaps([0x10, 0xA0, 0xA1]);

    public void Start()
    {
        var module = Native.GetModuleHandle(null);
        keyProc = (code, w, l) => code >= 0 && HandleKey((int)w, Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(l)) ? 1 : Native.CallNextHookEx(0, code, w, l);
        mouseProc = (code, w, l) => code >= 0 && HandleMouse((int)w, Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(l)) ? 1 : Native.CallNextHookEx(0, code, w, l);
        keyHook = Native.SetWindowsHookEx(13, keyProc, module, 0);   // WH_KEYBOARD_LL
        mouseHook = Native.SetWindowsHookEx(14, mouseProc, module, 0); // WH_MOUSE_LL
    }

    public void Stop()
    {
        Native.UnhookWindowsHookEx(keyHook);
        Native.UnhookWindowsHookEx(mouseHook);
    }

    /// 저장된 프로필에 커서를 맞춘다: 새 프로필엔 커서를, 지운 프로필의 커서는 닫고, 디자인과 크기는 다시 그린다.
    public void Refresh()
    {
        foreach (var gone in Cursors.Where(c => Store.State.Cursors.All(p => p.Id != c.Id)).ToList())
        {
            gone.Overlay.Close();
            Cursors.Remove(gone);
        }
        Native.GetCursorPos(out var at);
        var list = new List<Cursor>();
        foreach (var p in Store.State.Cursors)
        {
            var c = Cursors.FirstOrDefault(c => c.Id == p.Id)
                    ?? new Cursor { Id = p.Id, X = at.X + 40 * list.Count, Y = at.Y, Overlay = new Overlay() };
            c.Overlay.ShowSkin(p.SkinId, p.Size);
            c.Overlay.MoveTo(c.X, c.Y);
            if (Summoned) c.Overlay.Show();
            list.Add(c);
        }
        Cursors.Clear();
        Cursors.AddRange(list);
        if (Active == null || !Cursors.Contains(Active)) Active = Cursors.FirstOrDefault();
    }

    public void SetAnchor(int x, int y) => anchor = new Native.POINT(x, y);

    public void PlaceActive(int x, int y)
    {
        if (Active == null) return;
        (Active.X, Active.Y) = (x, y);
        Active.Overlay.MoveTo(x, y);
    }

    public bool HandleKey(int msg, Native.KBDLLHOOKSTRUCT k)
    {
        if ((k.flags & 0x10) != 0) // LLKHF_INJECTED
        {
            Native.GetCursorPos(out var p);
            return Ai(p.X, p.Y, "key");
        }
        lastHuman = DateTime.Now;
        var vk = k.vkCode;
        if (msg is not (WM_KEYDOWN or WM_SYSKEYDOWN))
        {
            down.Remove(vk);
            return swallowedKeys.Remove(vk);
        }
        if (!down.Add(vk) && Ctrl && Alt) return swallowedKeys.Contains(vk); // 누르고 있어 되풀이되는 글쇠: 단축키는 한 번만
        if (Ctrl && Alt && Shortcut(vk))
        {
            // 앞에 있는 창이 우리 것이면 단축키도 그 창에 닿는다 — 시작하기의 연습 단계가 그것을 받는다.
            Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid);
            if (pid == Environment.ProcessId) return false;
            swallowedKeys.Add(vk);
            return true;
        }
        if (!Summoned) return false;
        swallowedKeys.Add(vk);
        if (Active == null) return true;
        Active.LastUsed = DateTime.Now;
        if (vk == VK_HANGUL) { Korean = !Korean; composer.End(); }
        else if (Active.Target is { } t) TypeKey(t, k);
        return true;
    }

    private void TypeKey(Target t, Native.KBDLLHOOKSTRUCT k)
    {
        var vk = k.vkCode;
        if (Ctrl || Alt) return; // 조합 글쇠는 글자가 아니다
        if (vk is >= 'A' and <= 'Z')
        {
            if (!Korean)
            {
                Injector.Type(t, (Shift ? (char)vk : char.ToLowerInvariant((char)vk)).ToString());
                return;
            }
            var (back, text) = composer.Key((char)vk, Shift);
            for (var i = 0; i < back; i++) Injector.Backspace(t);
            Injector.Type(t, text);
            return;
        }
        var s = Native.CharOf(vk, k.scanCode, Shift);
        if (s.Length == 0) return; // Shift 같은 글쇠 — 음절은 이어진다
        composer.End();
        if (s == "\b") Injector.Backspace(t);
        else if (!char.IsControl(s[0]) || s is "\r" or "\t") Injector.Type(t, s);
    }

    /// Ctrl+Alt 와 함께: M 부르기/돌려보내기, N 커서 추가, 1~9 고르기, Backspace 지우기; 묻는 창이 열려 있거나 AI 를 묻는 중이면 Enter 허용, Esc 막기.
    private bool Shortcut(uint vk)
    {
        switch (vk)
        {
            case 'M': if (Summoned) SendBack(); else Summon(); break;
            case 'N': AddCursor(); break;
            case >= '1' and <= '9': if (vk - '1' < Cursors.Count) Active = Cursors[(int)(vk - '1')]; break;
            case VK_BACK: RemoveActive(); break;
            case VK_RETURN or VK_ESCAPE when System.Windows.Application.Current.Windows.OfType<AgentPrompt>().LastOrDefault() is { } open:
                open.Finish(vk == VK_RETURN ? AgentPrompt.Answer.Allow : AgentPrompt.Answer.Block5);
                break;
            case VK_RETURN when AiPending: AnswerAi(AgentPrompt.Answer.Allow); break;
            case VK_ESCAPE when AiPending: AnswerAi(AgentPrompt.Answer.Block5); break;
            default: return false;
        }
        composer.End();
        return true;
    }

    private void Summon()
    {
        if (Summoned) return;
        Summoned = true;
        Native.GetCursorPos(out anchor);
        foreach (var c in Cursors) c.Overlay.Show();
    }

    private void SendBack()
    {
        Summoned = false;
        foreach (var c in Cursors) c.Overlay.Hide();
    }

    private void AddCursor()
    {
        var s = Store.State;
        var current = s.Cursors.FirstOrDefault(p => p.Id == Active?.Id);
        var profile = new CursorProfile
        {
            Number = s.Cursors.Select(p => p.Number).DefaultIfEmpty().Max() + 1,
            SkinId = current?.SkinId ?? s.AgentSkin,
            Size = current?.Size ?? 32
        };
        s.Cursors.Insert(current == null ? s.Cursors.Count : s.Cursors.IndexOf(current) + 1, profile);
        Store.Save();
        var from = Active;
        Refresh();
        Active = Cursors.First(c => c.Id == profile.Id);
        if (from != null) PlaceActive(from.X + 40, from.Y);
        ui.BeginInvoke(() => Changed?.Invoke());
    }

    private void RemoveActive()
    {
        if (Active == null || Cursors.Count < 2) return;
        var at = Cursors.IndexOf(Active);
        Store.State.Cursors.RemoveAll(p => p.Id == Active.Id);
        Store.Save();
        Refresh();
        Active = Cursors[Math.Max(0, at - 1)];
        ui.BeginInvoke(() => Changed?.Invoke());
    }

    public bool HandleMouse(int msg, Native.MSLLHOOKSTRUCT m)
    {
        if ((m.flags & 1) != 0) // LLMHF_INJECTED
            return Ai(m.pt.X, m.pt.Y, msg switch { WM_MOUSEMOVE => "move", WM_MOUSEWHEEL => "wheel", _ => "click" });
        lastHuman = DateTime.Now;
        aiOverlay?.Hide();
        // 단추 떼기(0x202, 0x205, 0x208, 0x20C)는 그 누르기를 삼켰을 때만 삼킨다.
        if (msg is 0x0202 or 0x0205 or 0x0208 or 0x020C) return ownedButtons.Remove(msg - 1);
        if (!Summoned || Active == null) return false;
        if (msg is WM_LBUTTONDOWN or 0x0204 or 0x0207 or 0x020B)
        {
            ownedButtons.Add(msg);
            Active.LastUsed = DateTime.Now;
            if (msg == WM_LBUTTONDOWN)
            {
                composer.End();
                Active.Target = Injector.At(Active.X, Active.Y);
                if (Active.Target is { } t) Injector.Click(t, Active.X, Active.Y);
            }
        }
        else if (msg == WM_MOUSEMOVE)
            PlaceActive(Active.X + m.pt.X - anchor.X, Active.Y + m.pt.Y - anchor.Y);
        else if (msg == WM_MOUSEWHEEL && Active.Target is { } t)
            Injector.Wheel(t, Active.X, Active.Y, (short)(m.mouseData >> 16));
        return true;
    }

    public void ConfigureAi(string mode, int seconds, bool timeoutAllows)
    {
        (aiMode, aiSeconds, aiTimeoutAllows) = (mode, seconds, timeoutAllows);
        aiAllowed = false;
    }

    /// AI 입력을 삼키면 true.
    private bool Ai(int x, int y, string kind)
    {
        var now = DateTime.Now;
        var blocked = aiMode == "block" || aiMode == "ask" && (!aiAllowed || now < aiBlockedUntil);
        if (aiMode == "ask" && blocked && now >= aiBlockedUntil && !AiPending)
        {
            AiPending = true;
            ui.BeginInvoke(() =>
            {
                if (!AiPending) return; // 그새 답이 왔다
                prompt = new AgentPrompt(Store.State.Language == "en", aiSeconds, a => { prompt = null; AnswerAi(a); }, null, aiTimeoutAllows);
                prompt.Show();
            });
        }
        events.Add(new AiEvent(x, y, now, kind, blocked));
        if (events.Count > 200) events.RemoveAt(0);
        if (!blocked)
        {
            aiOverlay ??= new Overlay();
            if (!aiOverlay.IsVisible)
            {
                aiOverlay.ShowSkin(Store.State.AgentSkin, 32);
                aiOverlay.Show();
            }
            aiOverlay.MoveTo(x, y);
            if (Summoned && kind == "move") anchor = new Native.POINT(x, y); // 사람의 움직임은 AI 가 둔 자리부터 잰다
        }
        return blocked;
    }

    public void AnswerAi(AgentPrompt.Answer a)
    {
        if (prompt is { } open)
        {
            prompt = null;
            open.Finish(a); // 창이 done 으로 다시 부른다
            return;
        }
        AiPending = false;
        switch (a)
        {
            case AgentPrompt.Answer.Allow:
                aiAllowed = true;
                Summon(); // 실제 커서는 AI 가, 사람은 자기 커서로
                break;
            case AgentPrompt.Answer.Block5:
                aiAllowed = false;
                aiBlockedUntil = DateTime.Now.AddMinutes(5);
                break;
            default:
                aiMode = Store.State.AiMode = "block";
                Store.Save();
                break;
        }
    }

    public string AiStateText(bool english)
    {
        string T(string ko, string en) => english ? en : ko;
        if (aiMode == "allow") return T("AI 입력을 늘 허용", "AI input always allowed");
        if (aiMode == "block") return T("AI 입력을 늘 막음", "AI input always blocked");
        if (DateTime.Now < aiBlockedUntil) return T($"{aiBlockedUntil:HH:mm}까지 막음", $"Blocked until {aiBlockedUntil:HH:mm}");
        return AiPending ? T("허락을 묻는 중", "Asking for permission") : aiAllowed ? T("이번에 허용함", "Allowed this time") : T("AI 가 쓰려 하면 물음", "Asks when the AI acts");
    }

    /// AI 의 최근 입력들과 사람이 마지막으로 입력한 때.
    public (List<AiEvent>, DateTime) Activity() => ([.. events], lastHuman);
}
