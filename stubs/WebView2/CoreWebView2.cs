// Stand-in for WebView2's browser core (Microsoft.Web.WebView2.Core), written from this project's callers. Nothing is
// loaded or shown (no network, no engine): a navigation keeps the URL or HTML it was given and completes successfully;
// what C# posts to the page is kept; the page's messages come from the host (RaiseWebMessageReceived).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        private readonly List<string> posted = new List<string>();

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>The address last navigated to ("about:blank" after NavigateToString).</summary>
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            Source = uri;
            Html = null;
            Complete();
        }

        public void NavigateToString(string htmlContent)
        {
            Source = "about:blank";
            Html = htmlContent;
            Complete();
        }

        /// <summary>Like the browser, NavigationCompleted comes later, through the owning thread's message loop.</summary>
        private void Complete() => owner.BeginInvoke((Action)(() => ThreadContext.Run(() =>
        {
            CompletedNavigations++;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        })));

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (posted) posted.Add(webMessageAsJson);
        }

        /// <summary>Stand-in only: the HTML last given to NavigateToString (null after Navigate).</summary>
        public string Html { get; private set; }

        /// <summary>Stand-in only: the number of navigations that have completed (the page can post once one has).</summary>
        public int CompletedNavigations { get; private set; }

        /// <summary>Stand-in only: every message posted to the page with PostWebMessageAsJson, in order.</summary>
        public IList<string> PostedMessages { get { lock (posted) return posted.ToArray(); } }

        /// <summary>Stand-in only: the page posts a message (window.chrome.webview.postMessage(text)).</summary>
        public void RaiseWebMessageReceived(string message) =>
            ThreadContext.Run(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message)));
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }

        /// <summary>The message the page posted as a string.</summary>
        public string TryGetWebMessageAsString() => message;
    }
}
