/*
 * Stand-in for the WebView2 runtime's Microsoft.Web.WebView2.Core, with only the members Wizard.cs
 * uses. It renders no HTML: the page's side of the conversation is the process's standard streams.
 * Each line read on standard input arrives as a web message from "about:blank", and each JSON
 * message posted to the page is written as one line on standard output.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings start as false and have no effect in this stub, whereas in WebView2 they
        /// start as true and control the page.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string Source { get { return "about:blank"; } }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        // The UI thread's context, so messages are raised where the control lives.
        readonly SynchronizationContext context;

        internal CoreWebView2(SynchronizationContext context)
        {
            this.context = context;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The html is ignored, and both navigation events fire synchronously before this method
        /// returns, whereas WebView2 renders the string and raises those events later.
        /// </summary>
        public void NavigateToString(string html)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = "about:blank" };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
            var reader = new Thread(delegate() {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string message = line;
                    context.Post(delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(message)); }, null);
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        public void PostWebMessageAsJson(string json)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }
}
