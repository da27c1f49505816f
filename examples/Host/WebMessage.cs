// The document runner's web-message action: a message from the page of a browser window (the WebView2 stand-in), as
// the page's script would post it (window.chrome.webview.postMessage), for the Street View and Streetside jobs.
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace StreetDataInsight.Host
{
    public partial class DocumentRunner
    {
        /// <summary>The page of the newest browser on screen posts a message, once it has loaded; then waits for what the
        /// message sets off (a solution or an answer to the page) and prints the page's answers.</summary>
        private string PostWebMessage(string message)
        {
            var until = DateTime.Now.AddSeconds(10);
            CoreWebView2 page;
            while (((page = WebView2.Open.LastOrDefault(w => w.Visible)?.CoreWebView2) == null || page.CompletedNavigations == 0) && DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            if (page == null || page.CompletedNavigations == 0) return $"webmessage {message}: no browser page is open\n";
            int answered = page.PostedMessages.Count, solutions = 0;
            EventHandler solved = (s, e) => solutions++;
            Document.SolutionEnd += solved;
            page.RaiseWebMessageReceived(message);
            until = DateTime.Now.AddSeconds(5);
            while (solutions == 0 && page.PostedMessages.Count == answered && DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Document.SolutionEnd -= solved;
            return $"webmessage {message}\n" + string.Concat(page.PostedMessages.Skip(answered).Select(m => $"  page received: {m}\n"));
        }
    }
}
