/*
 * Stand-in for the WebView2 package's Microsoft.Web.WebView2.WinForms control, with only the members
 * Wizard.cs uses: an empty control that hands out the stand-in CoreWebView2.
 */
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
            return Task.FromResult(0);
        }
    }
}
