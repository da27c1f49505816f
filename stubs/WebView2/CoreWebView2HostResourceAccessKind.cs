// Stand-in for WebView2's browser core (Microsoft.Web.WebView2.Core), written from this project's callers: how a page
// may reach the files of a folder served under a virtual host name.
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
}
