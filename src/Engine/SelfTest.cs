/*
 * Drives the running CursorEngine with hand-built keyboard and mouse hook structs, then checks
 * both the engine's state and the lines that two test pad windows write to padA.txt and padB.txt.
 * Every result goes into one shared list through Check, and Finish turns that list into a log line
 * and the process exit code. The steps in Run must stay in order, because later checks reuse the
 * cursors, the summon state and the pad windows set up by earlier ones. The update checks run only
 * when a --update-dir argument is given.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Threading;

namespace MultiCursor.Windows.Engine;

/// 엔진을 직접 부려 보는 자체 시험.
/// 시험 창(TestPad)은 실제로 받은 글자·단추를 파일에 남기고, 시험이 그 파일을 읽는다.
/// 입력은 훅이 보낸 것과 같은 꼴로 넣으므로 엔진의 입력 처리가 실제로 돈다.
public static partial class SelfTest
{
    /// <summary>
    /// Shared by Run, Update and Finish. Finish treats an empty list as a failure, so a run that
    /// recorded nothing still exits with 1.
    /// </summary>
    private static readonly List<(string name, bool ok)> Results = [];

    /// <summary>
    /// Win32 message and virtual-key codes, passed to HandleKey and HandleMouse the way a low-level
    /// hook would pass them. VK_LCONTROL and VK_LMENU are the left Ctrl and Alt keys held for every
    /// Ctrl+Alt shortcut.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_MOUSEMOVE = 0x0200;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int VK_BACK = 0x08;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_LMENU = 0xA4;

    /// <summary>
    /// With a null class, FindWindow matches on the window title alone.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? cls, string title);
    /// <summary>
    /// The callback returns false to stop the enumeration early.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc cb, nint l);
    private delegate bool EnumProc(nint h, nint l);

    private static void Check(string name, bool ok)
    {
        Results.Add((name, ok));
        App.Log("자체 시험 " + (ok ? "통과" : "실패") + ": " + name);
    }

    /// <summary>
    /// Returns the centre of the first child window whose class name contains classPart, ignoring
    /// case, or null if there is none. For example, a rect from (100,50) to (300,90) gives
    /// (200,70), using integer division.
    /// </summary>
    private static (int x, int y)? Center(nint top, string classPart)
    {
        (int, int)? found = null;
        EnumChildWindows(top, (h, _) =>
        {
            if (Native.ClassOf(h).Contains(classPart, StringComparison.OrdinalIgnoreCase) && Native.GetWindowRect(h, out var r))
            { found = ((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2); return false; }
            return true;
        }, 0);
        return found;
    }

    /// <summary>
    /// Returns the last line that starts with prefix, so the newest record wins. It returns "" when
    /// no line matches or when reading throws an IOException; other exceptions are not caught.
    /// </summary>
    private static string Last(string file, string prefix)
    {
        try { return File.ReadAllLines(file, Encoding.UTF8).LastOrDefault(l => l.StartsWith(prefix)) ?? ""; }
        catch (IOException) { return ""; }
    }

    public static async void Run(Dispatcher ui, string[] args)
    {
        // With no "--pads" argument, or with "--pads" as the last argument, the pad files are
        // looked for next to the executable.
        var at = Array.IndexOf(args, "--pads");
        var pads = at >= 0 && at + 1 < args.Length ? args[at + 1] : AppContext.BaseDirectory; // 창이 남긴 파일이 있는 곳
        var e = CursorEngine.Current;
        App.Log("자체 시험 시작");
        nint a = 0, b = 0;
        // 두 시험 창이 뜰 때까지 기다린다.
        for (var i = 0; i < 40 && (a == 0 || b == 0); i++)
        {
            a = FindWindow(null, "MC TestPad A"); b = FindWindow(null, "MC TestPad B");
            // Forty tries 250 ms apart give the pads about ten seconds to appear.
            await Task.Delay(250);
        }
        Check("시험 창 A·B 찾음", a != 0 && b != 0);
        // Finish then sees one failed check and exits with 1.
        if (a == 0 || b == 0) { Finish(); return; }
        // If a pad has no such child window, .Value throws here.
        var editA = Center(a, "EDIT")!.Value; var editB = Center(b, "EDIT")!.Value;
        var buttonA = Center(a, "BUTTON")!.Value;

        // Mouse and Kbd both increment this, so each synthetic event gets a strictly increasing
        // time stamp.
        uint tick = 0;

        // 부르기 → 커서 두 개를 만들어 각기 다른 창에 놓고 갈라서 적는다.
        Ctrl('M');
        await Wait(250);
        Check("Ctrl+Alt+M 부르기", e.Summoned);
        await Arrive(editA);                 // 클릭이 곧 고름
        await Type("DKSSUD", true);          // 두벌식 「안녕」
        var before = e.Cursors.Count;
        Ctrl('N');                           // 지금 커서를 보고 하나 더
        await Wait(400);
        Check("Ctrl+Alt+N 커서 추가", e.Cursors.Count == before + 1);
        // Derives the digit shortcut of the cursor just added; for example, two cursors give '2'.
        // It must be read right after the add, before the count changes.
        var added = (char)('1' + e.Cursors.Count - 1);
        await Arrive(editB);
        await Type("ABC", false);            // 그 커서는 창 B 에서 영문
        Ctrl('1');                           // 1 로 첫 커서로 돌아와
        await Wait(300);
        Check("Ctrl+Alt+1 고르기", e.Active?.Id == e.Cursors[0].Id);
        await Type("GK", true);              // 창 A 에서 「하」
        Ctrl(added);                         // 방금 만든 커서를 갈아 끼우고
        await Wait(300);
        await Type("D", false);              // 창 B 에 「d」
        Ctrl('1');                           // 첫 커서로
        await Wait(300);

        // 단추 한 번(누르자마자 놓기) — 창 A 에서만 받힌다.
        await Arrive(buttonA);
        await Wait(400);

        // === 창이 남긴 기록을 맞춘다 ===
        var padA = Path.Combine(pads, "padA.txt"); var padB = Path.Combine(pads, "padB.txt");
        // Both windows' expected text depends on the order above: A got its first text, then more
        // after switching back with 1, and B got "abc" then "d".
        Check("창 A 한글 「안녕하」 (" + Last(padA, "TEXT") + ")", Last(padA, "TEXT") == "TEXT 안녕하");
        Check("창 B 영문 「abcd」 (" + Last(padB, "TEXT") + ")", Last(padB, "TEXT") == "TEXT abcd");
        Check("창 A 버튼 눌림", Last(padA, "BUTTON") == "BUTTON");

        // === 부른 동안 누른 단추는 감춘 뒤 떼도 삼킨다 — 넘긴 단추는 부른 뒤 떼도 넘긴다 ===
        MouseDown();
        Ctrl('M');
        Check("부른 동안 누른 단추는 돌려보낸 뒤 떼도 삼킴", MouseUp());
        MouseDown();
        Ctrl('M');                           // 다시 부른다
        Check("넘긴 단추는 부른 뒤 떼도 넘김", !MouseUp());
        // After both releases, no button should still be held by the engine.
        Check("단추 기록이 비었음", e.OwnedButtons == 0);

        // === AI 허락 묻기: 허락 전 클릭·입력은 창에 닿지 않는다 ===
        e.ConfigureAi("ask", 15, false);
        // Flags value 1 is the injected-event bit of MSLLHOOKSTRUCT, which marks this input as
        // coming from software rather than the user.
        Check("묻기: 허락 전 AI 클릭은 막음", e.HandleMouse(WM_LBUTTONDOWN, Mouse(5, 5, 1)));
        Check("묻는 중 표시", e.AiPending);
        e.AnswerAi(AgentPrompt.Answer.Allow);
        // The same pointer's release now passes, because the pending request was allowed.
        Check("허용하면 AI 입력 통과", !e.HandleMouse(WM_LBUTTONUP, Mouse(5, 5, 1)));
        e.ConfigureAi("block", 15, false);
        Check("항상 막기면 AI 입력 버림", e.HandleMouse(WM_MOUSEMOVE, Mouse(5, 5, 1)));
        e.ConfigureAi("allow", 15, false);
        Check("항상 허용이면 AI 입력 통과", !e.HandleMouse(WM_MOUSEMOVE, Mouse(5, 5, 1)));

        // === 자동화 커서(AutoDesk) ===
        var store = e.Store;
        AutoDesk desk = new(e, store, ui);
        // The real roles are kept so they can be put back once the AutoDesk checks are done.
        var saved = store.State.AutoRoles;
        store.State.AutoRoles =
        [
            new() { Name = "시험주", Rank = "lead", SkinId = "glass" },
            new() { Name = "시험보조", Rank = "assist", SkinId = "glass" },
            new() { Name = "시험관찰", Rank = "watch", SkinId = "glass" },
            new() { Name = "시험무클릭", Rank = "assist", CanClick = false, SkinId = "glass" },
            new() { Name = "시험앱", Rank = "assist", Apps = ["notepad"], SkinId = "glass" }
        ];
        Check("없는 커서 거절", Agent("{\"cursor\":\"없음\",\"t\":\"peek\"}") == "unknownCursor");
        var mine = e.Cursors.Count;
        // Sends each role a "to" move onto window A's edit box before the permission checks.
        foreach (var who in new[] { "시험주", "시험보조", "시험관찰", "시험무클릭", "시험앱" })
            Agent(Act(who, editA));
        Check("자동화 커서는 내 커서 목록에 안 들어감", e.Cursors.Count == mine);
        Check("관찰은 클릭 거절", Agent("{\"cursor\":\"시험관찰\",\"t\":\"click\"}") == "watchOnly");
        Check("클릭 권한 없으면 거절", Agent("{\"cursor\":\"시험무클릭\",\"t\":\"click\"}") == "noClick");
        Check("허용 앱 밖이면 거절", Agent("{\"cursor\":\"시험앱\",\"t\":\"click\"}") == "app");
        // The lead has not clicked any window yet, so there is nowhere for text to go.
        Check("창을 누르기 전 입력은 거절", Agent("{\"cursor\":\"시험주\",\"t\":\"text\",\"s\":\"x\"}") == "noTarget");
        desk.Paused = true;
        Check("전체 정지면 거절", Agent("{\"cursor\":\"시험주\",\"t\":\"click\"}") == "paused");
        desk.Paused = false;
        // 내 커서가 방금 쓴 창은 비켜 주고, 조금 지나면 다시 받는다.
        Check("내 커서가 방금 쓴 창은 비켜 줌", Agent("{\"cursor\":\"시험주\",\"t\":\"click\"}") == "human");
        // Setting every human cursor's LastUsed far in the past, then waiting, lets the lead stop
        // yielding to window A.
        foreach (var c in e.Cursors) c.LastUsed = DateTime.MinValue;
        await Wait(2200);
        var okClick = Agent("{\"cursor\":\"시험주\",\"t\":\"click\"}");
        Check("주 커서 클릭 통과 (" + okClick + ")", okClick == "ok");
        await Wait(300);
        var okText = Agent("{\"cursor\":\"시험주\",\"t\":\"text\",\"s\":\"auto\"}");
        Check("주 커서 입력 통과 (" + okText + ")", okText == "ok");
        await Wait(400);
        Check("주 커서 글자가 창 A 로 (" + Last(padA, "TEXT") + ")", Last(padA, "TEXT").EndsWith("auto"));
        // The lead is now using window A, so an assist-ranked cursor is refused there.
        Check("주 커서가 쓰는 창은 보조가 비켜 줌", Agent("{\"cursor\":\"시험보조\",\"t\":\"click\"}") == "rank");
        AgentServer server = new(desk, ui);
        // No Authorization header is sent.
        Check("창구: 열쇠 없으면 401", server.Answer(Req("\r\n")).Item1 == 401);
        // A bearer token of 32 zeros stands in for a well-formed but wrong key.
        Check("창구: 틀린 열쇠 401", server.Answer(Req("Authorization: Bearer 00\r\n\r\n".Replace("00", new string('0', 32)))).Item1 == 401);
        // A correct token is still refused once an Origin header is present.
        Check("창구: 브라우저 요청 401", server.Answer(Req("Authorization: Bearer " + server.Token + "\r\nOrigin: https://a.example\r\n\r\n")).Item1 == 401);
        store.State.AutoRoles = saved;
        // After the roles are restored, Sync drops the live test cursors.
        desk.Sync(); // 지운 종류는 사라진다
        Check("지운 자동화 커서는 사라짐", desk.Live.Count == 0);

        await Buy(store, args);

        // === 자동 업데이트: 서명·버전 거절, 적용 단계 ===
        await Update(args);

        // === 키도 단추와 같은 방식으로 삼킨다 ===
        Key('A', true);
        // The engine is summoned at this point, so this Ctrl+M dismisses it while A is held down.
        Ctrl('M');
        Check("부른 동안 누른 키는 돌려보낸 뒤 떼도 삼킴", Key('A', false));
        Check("키 기록이 비었음", e.SwallowedKeys == 0);
        Check("돌려보냄", !e.Summoned);

        // === 지금 커서 지우기 ===
        Ctrl('M');
        await Wait(250);
        // Selects the cursor created earlier, so the deletion below removes it and not the first
        // cursor.
        Ctrl(added);
        await Wait(300);
        var count = e.Cursors.Count;
        Ctrl(VK_BACK);
        await Wait(400);
        Check("Ctrl+Alt+Backspace 지금 커서 지움", e.Cursors.Count == count - 1);
        // Dismisses the engine before the process shuts down.
        Ctrl('M');
        await Wait(250);
        Finish();

        // 훅이 보낸 것과 같은 꼴로 입력을 넣는다.
        Native.MSLLHOOKSTRUCT Mouse(int x, int y, uint flags = 0, uint data = 0)
            => new() { pt = new Native.POINT(x, y), flags = flags, mouseData = data, time = ++tick };

        // Mouse and Kbd build the same structs a low-level hook delivers; Key returns the engine's
        // verdict on a key event.
        Native.KBDLLHOOKSTRUCT Kbd(int vk, uint flags = 0)
            => new() { vkCode = (uint)vk, flags = flags, time = ++tick };

        bool Key(int vk, bool down) => e.HandleKey(down ? WM_KEYDOWN : WM_KEYUP, Kbd(vk));

        void Press(int vk)
        {
            Key(vk, true);
            Key(vk, false);
        }

        // Holds Ctrl, then Alt, taps the key, and releases in reverse order, just like a real
        // chord.
        void Ctrl(int vk)
        {
            Key(VK_LCONTROL, true);
            Key(VK_LMENU, true);
            Press(vk);
            Key(VK_LMENU, false);
            Key(VK_LCONTROL, false);
        }

        bool MouseDown() => e.HandleMouse(WM_LBUTTONDOWN, Mouse(0, 0));
        bool MouseUp() => e.HandleMouse(WM_LBUTTONUP, Mouse(0, 0));

        // Places the active cursor 20 px left of the target and anchors the pointer at (0,0). The
        // move event at (20,0) is exactly that 20 px away from the anchor. A press and release
        // follow, which selects the window under the cursor.
        async Task Arrive((int x, int y) p)
        {
            e.PlaceActive(p.x - 20, p.y);
            e.SetAnchor(0, 0);
            e.HandleMouse(WM_MOUSEMOVE, Mouse(20, 0));
            await Wait(120);
            MouseDown();
            MouseUp();
            await Wait(250);
        }

        // Each character is pressed as its own virtual-key code, which equals the uppercase letter
        // or digit, with 40 ms between keys.
        async Task Type(string keys, bool korean)
        {
            e.Korean = korean;
            foreach (var k in keys)
            {
                Press(k);
                await Wait(40);
            }
            await Wait(250);
        }

        // Runs the request through AutoDesk.Perform and serializes the reply body back to JSON to
        // read it. It returns "ok" for status 200, otherwise the "why" field.
        string Agent(string json)
        {
            using var request = JsonDocument.Parse(json);
            var (status, body) = desk.Perform(request.RootElement);
            using var reply = JsonDocument.Parse(JsonSerializer.Serialize(body));
            var d = reply.RootElement;
            return status == 200 ? "ok" : d.GetProperty("why").GetString() ?? "";
        }
    }

    private static async Task Update(string[] args)
    {
        var at = Array.IndexOf(args, "--update-dir");
        if (at < 0 || at + 1 >= args.Length) return;
        var dir = args[at + 1];
        // Reads a file from the update folder with surrounding whitespace trimmed.
        string K(string name) => File.ReadAllText(Path.Combine(dir, name)).Trim();

        Updater.TestKey = K("k.pub");
        // These pairs show the comparison is numeric and not textual: 0.10.0 beats 0.9.9, equal
        // versions are not newer, and 0.1.9 is not newer than 0.2.
        Check("업데이트: 버전 비교", Updater.Newer("0.10.0", "0.9.9") && !Updater.Newer("0.2.0", "0.2.0") && !Updater.Newer("0.1.9", "0.2"));
        Check("업데이트: 가짜 서명 거절", Refused("badSignature", () => Updater.Read(K("good.txt"), K("forged.sig"), "0.2.0")));
        Check("업데이트: 낮은 버전 거절", Refused("notNewer", () => Updater.Read(K("old.txt"), K("old.sig"), "0.2.0")));
        var manifest = Updater.Read(K("good.txt"), K("good.sig"), "0.2.0");
        Check("업데이트: 안내문 읽기", manifest.Version == "0.2.1");
        Check("업데이트: 바뀐 파일 거절", Refused("badHash", () => Updater.Unpack(Path.Combine(dir, "tampered.zip"), manifest)));
        // 푼 파일을 시험 폴더로 옮기는 적용 단계를 실제로 돌려 본다.
        var staged = Updater.Unpack(Path.Combine(dir, "new.zip"), manifest);
        var target = Path.Combine(dir, "target");
        Updater.Run(Updater.WriteApply(staged, target, 999999, false));
        var marker = Path.Combine(target, "marker.txt");
        // The apply step is started with Updater.Run, so this waits up to about ten seconds for
        // its marker file.
        for (var i = 0; i < 40 && !File.Exists(marker); i++)
            await Task.Delay(250);
        Check("업데이트: 시험 폴더 교체", File.Exists(marker)
            && File.ReadAllText(Path.Combine(target, "MultiCursor.exe")).Contains("new"));
        Updater.TestKey = null;
    }

    /// <summary>
    /// Exit code 0 requires at least one check and every check passing; anything else exits with 1.
    /// </summary>
    private static void Finish()
    {
        var passed = Results.Count(r => r.ok);
        App.Log($"SELFTEST {passed}/{Results.Count} 통과"
            + (passed == Results.Count ? "" : " 실패: " + string.Join(", ", Results.Where(r => !r.ok).Select(r => r.name))));
        System.Windows.Application.Current.Shutdown(passed == Results.Count && Results.Count > 0 ? 0 : 1);
    }

    private static async Task Wait(int ms = 250) => await Task.Delay(ms);

    /// <summary>
    /// For example, ("시험주", (400,300)) gives {"cursor":"시험주","t":"to","x":400,"y":300}.
    /// </summary>
    private static string Act(string who, (int x, int y) p)
        => $"{{\"cursor\":\"{who}\",\"t\":\"to\",\"x\":{p.x},\"y\":{p.y}}}";

    /// <summary>
    /// Puts a GET request line for /v1/cursors in front of the given header lines and parses the
    /// raw bytes as the server would.
    /// </summary>
    private static AgentServer.Request Req(string head)
        => AgentServer.Parse(Encoding.UTF8.GetBytes("GET /v1/cursors HTTP/1.1\r\n" + head + "\r\n"));

    /// <summary>
    /// Returns true only when f throws Updater.Refused with a matching reason, and false when f
    /// finishes normally. Any other exception propagates.
    /// </summary>
    private static bool Refused(string why, Action f)
    {
        try
        {
            f();
            return false;
        }
        catch (Updater.Refused r)
        {
            return r.Why == why;
        }
    }
}
