/*
 * Runs a Windows Forms window that hosts a WebView2 control aimed at one fixed HTTPS game address.
 * Its toolbar can reconnect, open an external browser and toggle fullscreen, and after a failure
 * it offers the runtime install page. Connect builds the WebView2 environment and control on first
 * show or on retry. It wires handlers that cancel navigation off the game host and deny downloads,
 * popups and permissions, then navigates. The message label and the web view share the viewport
 * panel, and whichever was last brought to front is what the user sees. The opening flag stops
 * overlapping Connect calls from building a second view.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LittleStarExpedition;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The WebView2 loader DLL is looked up in the executable's base directory, so it must ship
        // there before any environment is created.
        CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);
        Application.Run(new GameWindow());
    }
}

internal sealed class GameWindow : Form
{
    private const string RuntimePage = "https://developer.microsoft.com/microsoft-edge/webview2/";
    private static readonly Uri Game = new("https://game.example/");
    private readonly Panel viewport = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip bar = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton retry = new("다시 연결");
    private readonly ToolStripButton fullscreen = new("전체 화면");
    private readonly ToolStripButton runtime = new("WebView2 설치 안내");
    /// <summary>
    /// This label and the web view both fill the viewport, so z-order alone decides which one is
    /// visible.
    /// </summary>
    private readonly Label message = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Color.FromArgb(16, 45, 40), Padding = new(24), Text = "테스트 서버에 연결하는 중입니다." };
    private WebView2? view;
    private bool opening;
    /// <summary>
    /// These hold the windowed bounds and state while fullscreen is on, and they are written only
    /// when entering fullscreen.
    /// </summary>
    private Rectangle savedBounds;
    private FormWindowState savedState;

    internal GameWindow()
    {
        Text = "작은별원정대 · Windows 테스트";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new(800, 500);
        ClientSize = new(1152, 720);
        var browser = new ToolStripButton("브라우저에서 로그인·플레이");
        browser.Click += (_, _) => OpenBrowser();
        retry.Click += async (_, _) =>
        {
            // Confirmation is asked only when a live view is frontmost (child index 0), with No as
            // the default; when the label is in front, retry reconnects at once.
            if (view?.CoreWebView2 is not null && viewport.Controls.GetChildIndex(view) == 0 &&
                MessageBox.Show(this, "게임을 다시 연결할까요? 진행 중인 전투가 종료될 수 있습니다.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            await Connect();
        };
        fullscreen.Click += (_, _) => ToggleFullscreen();
        runtime.Click += (_, _) => OpenExternal(new(RuntimePage) { UseShellExecute = true });
        runtime.Visible = false;
        bar.Items.AddRange(new ToolStripItem[] { retry, browser, fullscreen, runtime });
        viewport.Controls.Add(message);
        Controls.Add(viewport);
        Controls.Add(bar);
        Shown += async (_, _) => await Connect();
    }

    /// <summary>
    /// Only absolute https addresses on the default port, with no user info and an IDN host equal
    /// to the game host, pass; a subdomain, plain http or an explicit port all fail.
    /// </summary>
    private static bool IsGameAddress(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var address) &&
        address.Scheme == Uri.UriSchemeHttps && address.IsDefaultPort && address.UserInfo.Length == 0 &&
        address.IdnHost == Game.IdnHost;

    /// <summary>
    /// Raising the label hides the game until Connect brings the view to front again.
    /// </summary>
    private void Notice(string text)
    {
        message.Text = text;
        message.BringToFront();
    }

    private void OfferBrowser() => Notice("이 페이지는 외부 로그인이 필요합니다.\r\n상단의 ‘브라우저에서 로그인·플레이’를 눌러 테스트 서버에 접속하세요.\r\n로그인한 브라우저 창에서 게임을 계속할 수 있습니다.");

    /// <summary>
    /// Top-level and frame navigations share this check: anything off the game host except
    /// about:blank is cancelled and the external browser is suggested.
    /// </summary>
    private void GuardNavigation(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (IsGameAddress(e.Uri) || e.Uri == "about:blank") return;
        e.Cancel = true;
        OfferBrowser();
    }

    private async Task Connect()
    {
        // A retry click racing the Shown handler returns here while a connection is still being
        // built.
        if (opening) return;
        opening = true;
        retry.Enabled = false;
        runtime.Visible = false;
        Notice("테스트 서버에 연결하는 중입니다.");
        try
        {
            // The view is rebuilt only when absent or when its core never initialized, so a
            // working view is reused and its handlers are not attached twice.
            if (view is null || view.CoreWebView2 is null)
            {
                view?.Dispose();
                // A fixed per-user folder under local app data keeps cookies and storage across
                // runs.
                var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LittleStarExpedition", "WindowsTest", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, profile);
                // The form may close during the await, and touching its controls afterwards would
                // throw.
                if (IsDisposed) return;
                view = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = message.BackColor };
                viewport.Controls.Add(view);
                await view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                var web = view.CoreWebView2;
                web.Settings.AreHostObjectsAllowed = false;
                web.Settings.IsWebMessageEnabled = false;
                // The native WebView exposes no project services, downloads, popups or inherited page permissions.
                web.NavigationStarting += GuardNavigation;
                web.FrameNavigationStarting += GuardNavigation;
                web.NewWindowRequested += (_, e) => { e.Handled = true; OfferBrowser(); };
                web.DownloadStarting += (_, e) => e.Cancel = true;
                web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
                web.NavigationCompleted += (_, e) =>
                {
                    // Cancelled navigations, including those GuardNavigation cancels, are not
                    // reported as connection failures.
                    if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        Notice("테스트 서버를 열 수 없습니다. 인터넷 연결을 확인하고 ‘다시 연결’을 눌러주세요.");
                };
                web.ServerCertificateErrorDetected += (_, e) =>
                {
                    e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    Notice("서버 인증서를 확인할 수 없습니다. 연결을 중단했습니다.");
                };
            }
            // Both the fresh and the reused path end here, and navigation restarts at the game
            // root.
            view.BringToFront();
            view.CoreWebView2.Navigate(Game.AbsoluteUri);
            view.Focus();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (IsDisposed) return;
            runtime.Visible = true;
            Notice("Microsoft Edge WebView2 Runtime이 필요합니다.\r\n‘WebView2 설치 안내’를 열어 Evergreen Runtime을 설치한 뒤 다시 연결하세요.\r\n브라우저에서도 바로 접속할 수 있습니다.");
        }
        catch (Exception)
        {
            if (IsDisposed) return;
            runtime.Visible = true;
            Notice("게임 창을 시작할 수 없습니다. ‘다시 연결’ 또는 ‘브라우저에서 로그인·플레이’를 이용하세요.");
        }
        finally
        {
            // This also runs after the early IsDisposed returns, so the flag is cleared, while the
            // button is only touched on a live form.
            opening = false;
            if (!IsDisposed) retry.Enabled = true;
        }
    }

    private void OpenBrowser()
    {
        // An installed browser gets a dedicated minimal window; always fall back to the default browser.
        foreach (var directory in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var root = Environment.GetFolderPath(directory);
            // An empty path means the platform has no such folder, so it is skipped; the x86
            // folder is tried first.
            if (root.Length == 0) continue;
            var edge = Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            // --app opens the game without browser chrome, and the executable path is started
            // directly rather than through the shell.
            if (File.Exists(edge)) { OpenExternal(new(edge, "--app=" + Game.AbsoluteUri) { UseShellExecute = false }); return; }
        }
        OpenExternal(new(Game.AbsoluteUri) { UseShellExecute = true });
    }

    private void OpenExternal(ProcessStartInfo target)
    {
        // Mono's shell execute never hands an address on to the desktop, so xdg-open is asked directly.
        if (target.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix) target = new("xdg-open", target.FileName);
        // The returned Process is disposed at once, so the launched browser is not tracked, and
        // any start failure shows a message box instead of propagating.
        try { using (Process.Start(target)) { } }
        catch (Exception) { MessageBox.Show(this, "브라우저를 열 수 없습니다. 시작 안내에 있는 공식 주소로 접속해 주세요.", Text); }
    }

    private void ToggleFullscreen()
    {
        // A borderless window means fullscreen is on, so the border style doubles as the mode
        // flag.
        if (FormBorderStyle == FormBorderStyle.None)
        {
            // Resetting to Normal first lets the saved Bounds apply to the restored window before
            // the saved state, such as Maximized, is reapplied.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = savedBounds;
            WindowState = savedState;
            fullscreen.Text = "전체 화면";
        }
        else
        {
            savedState = WindowState;
            // A maximized or minimized window reports its normal size in RestoreBounds, so that
            // rectangle is saved instead.
            savedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Dropping to Normal before removing the border means the following maximize is
            // applied to the borderless window.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            fullscreen.Text = "창 모드";
        }
        // Focus returns to the game so keyboard input reaches it after the toolbar click.
        if (view?.CanFocus == true) view.Focus();
    }
}
