// Stand-in for Microsoft.Web.WebView2.Core, the managed side of the Edge WebView2 browser runtime,
// which runs on Windows only. Same assembly name and version, not strong-named, only the members
// that ValbeNia calls. It runs no script: it resolves addresses through the virtual host mappings,
// reports each navigation, keeps what the host posts and lets a test deliver a page message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved }

    public class CoreWebView2CustomSchemeRegistration { }

    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false,
            List<CoreWebView2CustomSchemeRegistration> customSchemeRegistrations = null)
        {
        }
    }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "Stand-in 1.0.2903.40"; } }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string text;
        internal CoreWebView2WebMessageReceivedEventArgs(string text) { this.text = text; }
        public string TryGetWebMessageAsString() { return text; }
    }

    public class CoreWebView2
    {
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
            Posted = new List<string>();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        /// <summary>Stand-in only: the file the last navigation resolved to, null when none.</summary>
        public string LoadedFile { get; private set; }
        /// <summary>Stand-in only: every JSON text that the host posted to the page.</summary>
        public List<string> Posted { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            Source = uri;
            Uri adresse;
            string ordner;
            var args = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.HostNameNotResolved };
            LoadedFile = null;
            if (Uri.TryCreate(uri, UriKind.Absolute, out adresse) && hosts.TryGetValue(adresse.Host, out ordner))
            {
                string datei = Path.Combine(ordner, Uri.UnescapeDataString(adresse.AbsolutePath).TrimStart('/'));
                args.IsSuccess = File.Exists(datei);
                args.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                if (args.IsSuccess) LoadedFile = datei;
            }
            if (NavigationCompleted != null) NavigationCompleted(this, args);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Posted.Add(webMessageAsJson);
        }

        /// <summary>Stand-in only: delivers text as if the page had called postMessage.</summary>
        public void ReceiveFromPage(string text)
        {
            if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(text));
        }
    }
}
