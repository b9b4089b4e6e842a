/*
 * Stand-in for the WebView2 core assembly, with only the members that ZalneraStation uses. There is
 * no Edge runtime here: a page is fetched over HTTP from the music-site stand-in, whose address the
 * setting WEBVIEW2_STUB_SITE gives (http://localhost:5190 when unset) in place of every host name,
 * and page scripts run in Node.js with the page's location, its cookies for fetch, and
 * window.chrome.webview.postMessage. Cookies are kept in the user-data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal string folder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { folder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2Profile
    {
        internal string cookies;

        /// <summary>
        /// Deletes the stored cookies, which signs the user out.
        /// </summary>
        public Task ClearBrowsingDataAsync()
        {
            File.Delete(cookies);
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        /// <summary>
        /// Runs before a page script: location from the page's address, fetch sent to the site
        /// stand-in with the page's cookies, and each posted message printed as one JSON line.
        /// </summary>
        const string Prelude =
            "const source=new URL(process.env.PAGE_SOURCE);\n" +
            "globalThis.location={href:source.href,origin:source.origin,host:source.host,hostname:source.hostname,pathname:source.pathname};\n" +
            "globalThis.window=globalThis;\n" +
            "window.chrome={webview:{postMessage:m=>process.stdout.write(JSON.stringify(m)+'\\n')}};\n" +
            "const load=fetch;\n" +
            "globalThis.fetch=(address,options={})=>{const u=new URL(address,source);" +
            "return load(process.env.PAGE_SITE+u.pathname+u.search,{...options,headers:{...(options.headers||{}),cookie:process.env.PAGE_COOKIES}});};\n";

        static readonly HttpClient http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });
        readonly TaskScheduler ui = TaskScheduler.FromCurrentSynchronizationContext();

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Profile = new CoreWebView2Profile { cookies = Path.Combine(environment.folder, "Cookies") };
            Source = "about:blank";
        }

        public bool IsMuted { get; set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; }
        /// <summary>
        /// The text of the page last loaded, which the control shows.
        /// </summary>
        internal string Page { get; private set; }

        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        static string Site
        {
            get { return (Environment.GetEnvironmentVariable("WEBVIEW2_STUB_SITE") ?? "http://localhost:5190").TrimEnd('/'); }
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Source = uri;
            Load(new Uri(uri));
        }

        async void Load(Uri uri)
        {
            bool success = false;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, Site + uri.PathAndQuery))
                {
                    request.Headers.TryAddWithoutValidation("Cookie", Cookies());
                    using (HttpResponseMessage response = await http.SendAsync(request))
                    {
                        IEnumerable<string> set;
                        if (response.Headers.TryGetValues("Set-Cookie", out set)) Store(set);
                        Page = await response.Content.ReadAsStringAsync();
                        success = response.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception x)
            {
                Page = x.Message;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        /// <summary>
        /// The stored cookies as one Cookie header; a cookie file holds one name=value a line.
        /// </summary>
        string Cookies()
        {
            return File.Exists(Profile.cookies) ? string.Join("; ", File.ReadAllLines(Profile.cookies)) : "";
        }

        void Store(IEnumerable<string> headers)
        {
            var jar = File.Exists(Profile.cookies) ? File.ReadAllLines(Profile.cookies).ToDictionary(x => x.Split('=')[0]) : new Dictionary<string, string>();
            foreach (string header in headers)
            {
                string pair = header.Split(';')[0].Trim();
                string name = pair.Split('=')[0];
                // An empty value or Max-Age=0 deletes the cookie.
                if (pair.EndsWith("=") || header.Contains("Max-Age=0")) jar.Remove(name);
                else jar[name] = pair;
            }
            File.WriteAllLines(Profile.cookies, jar.Values);
        }

        /// <summary>
        /// Runs the script in Node.js; each message it posts is raised as WebMessageReceived on the
        /// caller's thread once the script has finished.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Prelude + javaScript);
            var start = new ProcessStartInfo("node", "\"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["PAGE_SOURCE"] = Source;
            start.EnvironmentVariables["PAGE_SITE"] = Site;
            start.EnvironmentVariables["PAGE_COOKIES"] = Cookies();
            string source = Source;
            return Task.Run(() =>
            {
                using (Process node = Process.Start(start))
                {
                    string output = node.StandardOutput.ReadToEnd();
                    node.WaitForExit();
                    File.Delete(file);
                    return output;
                }
            }).ContinueWith(t =>
            {
                foreach (string line in t.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, WebMessageAsJson = line });
                return "null";
            }, ui);
        }
    }
}
