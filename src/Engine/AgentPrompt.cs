/*
 * Shows a small topmost tool window asking whether another program may drive the real pointer, and
 * reports one Answer through the done callback. The constructor builds the title, body text and
 * three buttons. A one-second DispatcherTimer counts down, but it only starts once the window has
 * loaded and been centred near the top of the work area. Button clicks, the timeout and outside
 * callers all go through Finish, whose answered flag lets the callback fire only once. Closing the
 * window without an answer reports Block5.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MultiCursor.Windows.Engine;

/// <summary>
/// Non-modal question shown when another program wants to drive the real cursor.
/// It never takes the foreground, so answering never costs the user what they were doing.
/// </summary>
public sealed class AgentPrompt : Window
{
    public enum Answer { Allow, Block5, BlockAlways }

    readonly Action<Answer> done;
    int seconds;
    /// <summary>
    /// Guards the done callback so that Finish and the Closed handler together invoke it at most
    /// once.
    /// </summary>
    bool answered;
    /// <summary>
    /// Decides what the countdown does when it runs out: Allow when true, Block5 when false. It
    /// also sets the wording of the countdown text.
    /// </summary>
    readonly bool timeoutAllows;
    readonly TextBlock countdown = new() { FontSize = 11, Opacity = 0.7,
                                           VerticalAlignment = VerticalAlignment.Center };
    readonly System.Windows.Threading.DispatcherTimer timer = new()
    { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// A non-null who replaces the title and switches the body to the shared-window message.
    /// english picks the language of every string through st.
    /// </summary>
    public AgentPrompt(bool english, int seconds, Action<Answer> done,
        string? who = null, bool timeoutAllows = true)
    {
        this.done = done;
        this.seconds = seconds;
        this.timeoutAllows = timeoutAllows;

        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = st("멀티 커서", "Multi Cursor");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Malgun Gothic");

        var title = new TextBlock
        {
            Text = who != null
                ? who
                : st("다른 프로그램(AI)이 실제 커서를 쓰려고 해요",
                     "Another program (AI) wants to use the real pointer"),
            FontSize = 14, FontWeight = FontWeights.SemiBold,
        };
        var body = new TextBlock
        {
            Text = who != null
                ? st("내가 쓰는 창이에요. 허용하면 5분 동안 함께 씁니다.",
                     "You are using this window. If you allow it, it is shared for 5 minutes.")
                : st("허용하면 실제 커서는 AI가 쓰고, 나는 내 커서로 계속 일해요.",
                     "If you allow it, the AI uses the real pointer and you keep working with your own cursor."),
            FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 4, 0, 12),
        };

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        buttons.Children.Add(Button(st("항상 막기", "Always block"), Answer.BlockAlways));
        buttons.Children.Add(Button(st("5분 막기", "Block 5 min"), Answer.Block5));
        buttons.Children.Add(Button(st("허용", "Allow"), Answer.Allow, primary: true));

        var footer = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(countdown);

        var panel = new StackPanel { Margin = new Thickness(18), Width = 470 };
        panel.Children.Add(title);
        panel.Children.Add(body);
        panel.Children.Add(footer);
        Content = panel;

        UpdateCountdown();
        timer.Tick += (_, _) =>
        {
            this.seconds--;
            UpdateCountdown();
            // With seconds = 3, the ticks show 2, 1, 0, and the timeout answer fires on the third
            // tick. A start value of 0 or less finishes on the first tick.
            if (this.seconds <= 0) Finish(timeoutAllows ? Answer.Allow : Answer.Block5);
        };

        // The extended style can only be set once the native handle exists, and SourceInitialized
        // is the first point where it does. Together with ShowActivated = false, this keeps focus
        // in the user's current window.
        SourceInitialized += (_, _) =>
        {
            // noActivate: clicking the buttons must not raise this window.
            const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000;
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var ex = Native.GetWindowLong(h, GWL_EXSTYLE);
            Native.SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE);
        };
        // ActualWidth is known only after layout, so centring happens here. Starting the timer
        // here means the countdown never runs while the window is unseen.
        Loaded += (_, _) =>
        {
            var wa = SystemParameters.WorkArea;
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top + 16;
            timer.Start();
        };
        Closed += (_, _) =>
        {
            timer.Stop();
            // Closing from the title bar counts as Block5, even when timeoutAllows is true.
            if (!answered) { answered = true; done(Answer.Block5); }
        };

        string st(string ko, string en) => english ? en : ko;

        Button Button(string label, Answer a, bool primary = false)
        {
            var b = new Button { Content = label, Padding = new Thickness(14, 5, 14, 5),
                                  Margin = new Thickness(6, 0, 0, 0) };
            // IsDefault makes Enter choose Allow whenever this window has keyboard focus.
            if (primary) { b.IsDefault = true; b.FontWeight = FontWeights.SemiBold; }
            b.Click += (_, _) => Finish(a);
            return b;
        }

        void UpdateCountdown() => countdown.Text = english
            ? $"{(timeoutAllows ? "Allows" : "Declines")} in {this.seconds}s · Ctrl+Alt+Enter allow · Ctrl+Alt+Esc block"
            : $"{this.seconds}초 뒤 {(timeoutAllows ? "허용" : "거절")} · Ctrl+Alt+Enter 허용 · Ctrl+Alt+Esc 막기";
    }

    /// <summary>
    /// Public so that other code can answer on the user's behalf. answered is set before done runs,
    /// so a re-entrant Finish, or the Closed handler triggered by Close, does nothing further.
    /// </summary>
    public void Finish(Answer a)
    {
        if (answered) return;
        answered = true;
        timer.Stop();
        done(a);
        Close();
    }
}
