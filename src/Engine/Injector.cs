using System.Diagnostics;

namespace MultiCursor.Windows.Engine;

/// 커서가 일하는 창: 최상위 창(Top), 점 아래의 컨트롤(Control, 클릭과 글자를 받는 곳), 그 프로세스 이름(App).
public sealed record Target(nint Top, nint Control, string App);

/// 창 메시지를 붙여(post) 클릭·글자·지우기·휠을 건넨다. 실제 포인터도, 초점 창도 바뀌지 않는다.
public static class Injector
{
    private const uint WM_CHAR = 0x0102, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_MOUSEWHEEL = 0x020A;

    /// 화면 점 아래의 창. 없거나 우리 오버레이면 null.
    public static Target? At(int x, int y)
    {
        var control = Native.WindowFromPoint(new Native.POINT(x, y));
        if (control == 0) return null;
        var top = Native.GetAncestor(control, 2); // GA_ROOT
        if (Overlay.Handles.Contains(top)) return null;
        Native.GetWindowThreadProcessId(top, out var pid);
        try { return new Target(top, control, Process.GetProcessById((int)pid).ProcessName); }
        catch (ArgumentException) { return null; } // 그 사이 끝난 프로세스
    }

    public static void Click(Target t, int x, int y)
    {
        var p = new Native.POINT(x, y);
        Native.ScreenToClient(t.Control, ref p);
        var at = (nint)((p.Y << 16) | (p.X & 0xFFFF));
        Native.PostMessage(t.Control, WM_LBUTTONDOWN, 1, at);
        Native.PostMessage(t.Control, WM_LBUTTONUP, 0, at);
    }

    public static void Type(Target t, string text)
    {
        foreach (var c in text) Native.PostMessage(t.Control, WM_CHAR, c, 1);
    }

    public static void Backspace(Target t) => Type(t, "\b");

    /// delta 는 한 칸에 120. 좌표는 화면 좌표 그대로 실린다.
    public static void Wheel(Target t, int x, int y, int delta)
        => Native.PostMessage(t.Control, WM_MOUSEWHEEL, (nint)(delta << 16), (nint)((y << 16) | (x & 0xFFFF)));
}
