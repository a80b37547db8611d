using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace LittleStarExpedition.Tests;

public sealed class GameWindowTests
{
    private const string Unreachable = "테스트 서버를 열 수 없습니다.";
    private const string External = "이 페이지는 외부 로그인이 필요합니다.";

    // Shows the window as Main does, with the message loop's synchronization context, and waits for
    // its first connection to end on a notice.
    private static GameWindow Show()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new GameWindow();
        window.Show();
        WaitFor(() => Button(window, "다시 연결").Enabled && InFront(window) is Label);
        return window;
    }

    private static ToolStripItem Button(Form window, string text) =>
        window.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    private static Control InFront(Form window) => window.Controls.OfType<Panel>().Single().Controls[0];

    private static WebView2 View(Form window) => window.Controls.OfType<Panel>().Single().Controls.OfType<WebView2>().Single();

    // Pumps the message loop until the condition holds, failing after twenty seconds.
    private static void WaitFor(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Clicks the button and tells whether a question box opened; the box is closed unanswered.
    private static bool Asks(Form window, string text)
    {
        var asked = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form != window).ToList()) { asked = true; box.Close(); }
        };
        Button(window, text).PerformClick();
        return asked;
    }

    [Fact]
    public void ConnectEndsOnUnreachableNoticeWithRetryEnabled()
    {
        using var window = Show();
        Assert.NotNull(View(window).CoreWebView2);
        Assert.StartsWith(Unreachable, InFront(window).Text);
    }

    [Fact]
    public void GuardCancelsEveryAddressButTheGame()
    {
        using var window = Show();
        var web = View(window).CoreWebView2;
        bool? cancelled = null;
        web.NavigationStarting += (_, e) => cancelled = e.Cancel;
        foreach (var address in new[] { "https://other.example/", "http://game.example/", "https://game.example:8443/", "https://user@game.example/", "https://www.game.example/" })
        {
            View(window).BringToFront();
            web.Navigate(address);
            WaitFor(() => cancelled is not null);
            Assert.True(cancelled, address);
            Assert.StartsWith(External, InFront(window).Text);
            cancelled = null;
        }
        web.Navigate("https://game.example/");
        WaitFor(() => cancelled is not null);
        Assert.False(cancelled);
    }

    [Fact]
    public void RetryConnectsAgainAtOnceOnlyOverANotice()
    {
        using var window = Show();
        Assert.False(Asks(window, "다시 연결"));
        Assert.IsType<WebView2>(InFront(window));
        WaitFor(() => InFront(window).Text.StartsWith(Unreachable));
        // With the game in front the question comes first, and no answer keeps the game.
        View(window).BringToFront();
        Assert.True(Asks(window, "다시 연결"));
        Assert.IsType<WebView2>(InFront(window));
    }

    [Fact]
    public void ProfileFolderThatCannotBeMadeOffersTheRuntimeGuide()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", "/dev/null");
        try
        {
            using var window = Show();
            Assert.StartsWith("게임 창을 시작할 수 없습니다.", InFront(window).Text);
            Assert.True(Button(window, "WebView2 설치 안내").Visible);
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
    }

    // Mono on 64-bit X11 misreads _NET_WM_STATE, so a shown window never reports Maximized; a window
    // not yet shown keeps the state that the toggle sets.
    [Fact]
    public void FullscreenTogglesBorderAndRestoresBounds()
    {
        using var window = new GameWindow();
        var bounds = window.Bounds;
        Button(window, "전체 화면").PerformClick();
        Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
        Assert.Equal(FormWindowState.Maximized, window.WindowState);
        Button(window, "창 모드").PerformClick();
        Assert.Equal(FormBorderStyle.Sizable, window.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, window.WindowState);
        Assert.Equal(bounds, window.Bounds);
        Assert.Equal("전체 화면", Button(window, "전체 화면").Text);
    }
}
