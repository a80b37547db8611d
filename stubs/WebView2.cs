// A plain stand-in for the WebView2 Runtime and its .NET wrapper, used where the real one can't run
// (the runtime exists only on Windows). It requests the address over HTTP(S) and draws the page's
// text; it keeps no cookies, renders no HTML, runs no script and loads no frame.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // There is no loader to load.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        // The runtime keeps its profile in the user data folder; failing to make it reaches the caller.
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 owner;

        internal CoreWebView2(WinForms.WebView2 owner) => this.owner = owner;

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
#pragma warning disable CS0067 // No script or frame runs, so these are never raised.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067

        public void Navigate(string uri) => Load(new(uri));

        // Called on the window's thread; each await resumes there, so every event is raised on it.
        private async void Load(Uri address)
        {
            while (true)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Complete(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                CoreWebView2ServerCertificateErrorDetectedEventArgs? untrusted = null;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(address);
                    // Redirects are followed here, so that each target passes NavigationStarting.
                    request.AllowAutoRedirect = false;
                    // The request waits while the handler decides on the window's thread.
                    request.ServerCertificateValidationCallback = (_, _, _, errors) =>
                    {
                        if (errors == SslPolicyErrors.None) return true;
                        untrusted = new();
                        owner.Invoke(new Action(() => ServerCertificateErrorDetected?.Invoke(this, untrusted)));
                        return untrusted.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
                    };
                    using var response = (HttpWebResponse)await Task.Run(() => request.GetResponse());
                    var location = response.Headers[HttpResponseHeader.Location];
                    if ((int)response.StatusCode is >= 300 and < 400 && location is not null)
                    {
                        address = new(address, location);
                        continue;
                    }
                    using var reader = new StreamReader(response.GetResponseStream());
                    owner.Text = await reader.ReadToEndAsync();
                    owner.Invalidate();
                    Complete(true, CoreWebView2WebErrorStatus.Unknown);
                }
                catch (Exception e)
                {
                    // A cancelled certificate aborts the request; an unanswered one fails as invalid.
                    Complete(false, (untrusted?.Action, (e as WebException)?.Status) switch
                    {
                        (CoreWebView2ServerCertificateErrorAction.Cancel, _) => CoreWebView2WebErrorStatus.OperationCanceled,
                        (CoreWebView2ServerCertificateErrorAction.Default, _) => CoreWebView2WebErrorStatus.CertificateIsInvalid,
                        (_, WebExceptionStatus.NameResolutionFailure) => CoreWebView2WebErrorStatus.HostNameNotResolved,
                        (_, WebExceptionStatus.ConnectFailure) => CoreWebView2WebErrorStatus.CannotConnect,
                        (_, WebExceptionStatus.Timeout) => CoreWebView2WebErrorStatus.Timeout,
                        _ => CoreWebView2WebErrorStatus.Unknown,
                    });
                }
                return;
            }
        }

        private void Complete(bool isSuccess, CoreWebView2WebErrorStatus status) =>
            NavigationCompleted?.Invoke(this, new(isSuccess, status));
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) =>
            (IsSuccess, WebErrorStatus) = (isSuccess, webErrorStatus);
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public enum CoreWebView2PermissionState { Deny }

    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, HostNameNotResolved, CannotConnect, Timeout, OperationCanceled }

    // The stand-in needs no runtime, so this is never thrown.
    public sealed class WebView2RuntimeNotFoundException : Exception { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        // Null until EnsureCoreWebView2Async; unannotated, as the real wrapper's is.
#nullable disable
        public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore

        // The page's text is drawn in a colour that stands out from the background.
        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set { BackColor = value; ForeColor = value.GetBrightness() < 0.5 ? Color.White : Color.Black; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e) =>
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
    }
}
