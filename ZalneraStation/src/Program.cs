/*
 * A hidden window lets the user sign in to the music site in an embedded browser, then keeps a
 * local service's track queue filled from the user's personal radio. A 300 ms timer drives
 * everything from Tick: it polls a 4096-byte shared memory page from the parent process for
 * commands and config, and asks the service how many tracks are queued. When tracks run low, it
 * injects a script into the page, which posts back a batch of IDs. Receive matches that batch by a
 * one-time request token and forwards it through Send. Status codes go back into the page via
 * Report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// A single form holds all state; the timer, the browser's message handler and the button handlers
/// all run on the UI thread and coordinate only through the flags below.
/// </summary>
internal class Station : Form
{
    const string Music = "https://music.yandex.ru/";
    readonly string profile;
    readonly WebView2 web;
    readonly Label status;
    readonly Button connect, forget;
    readonly Timer timer;
    readonly HttpClient http;
    readonly JavaScriptSerializer json;
    readonly Process obs;
    readonly string marker, script;
    /// <summary>
    /// Track IDs from the last accepted batch; they go into the page script, and every stop or
    /// config change clears them.
    /// </summary>
    string[] previous = new string[0];
    /// <summary>
    /// linked means the user chose to connect, persisted by the marker file; busy blocks new
    /// requests and the buttons; ready means the browser has started; checking asks for a first
    /// probe of the radio; ticking guards against re-entry into Tick; prompted limits the automatic
    /// reveal for sign-in to once per run.
    /// </summary>
    bool linked, busy, exiting, ready, opening, checking, ticking, prompted;
    /// <summary>
    /// next is the UTC time before which Tick makes no new request; deadline bounds how long a
    /// script reply is awaited.
    /// </summary>
    DateTime next = DateTime.MinValue, deadline = DateTime.MinValue;
    /// <summary>
    /// Token of the script request in flight, or null; Receive drops any message whose token
    /// differs.
    /// </summary>
    string waiting;
    /// <summary>
    /// Base of the mapped shared page; zero after the form closes, which makes Report a no-op.
    /// </summary>
    IntPtr page;
    /// <summary>
    /// Last config version read from offset 0 of the page; -1 forces the first read.
    /// </summary>
    int version = -1;
    Config config;

    /// <summary>
    /// Forces TLS 1.2 for the HTTP calls before any Station is created.
    /// </summary>
    static Station()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Expects the parent's process ID in args[0] and a mapping handle value valid in that parent
    /// in args[1]; missing or bad arguments throw and are shown in a message box.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            Process parent = Process.GetProcessById(int.Parse(args[0]));
            // Runs only under a parent with the expected process name, otherwise exits silently.
            if (parent.ProcessName != "obs64") return;
            using (Station station = new Station(parent, new IntPtr(long.Parse(args[1]))))
            {
                Application.Run(station);
            }
        }
        catch (Exception x)
        {
            MessageBox.Show(x.Message, "Zalnera · Яндекс Музыка");
        }
    }
    
    /// <summary>
    /// Sets up the hidden form; OpenPage runs early so a failure to reach the shared page throws
    /// back to Main before any window appears.
    /// </summary>
    Station(Process parent, IntPtr mapping)
    {
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalnera", "StationLab");
        web = new WebView2 { Dock = DockStyle.Fill };
        status = new Label { Dock = DockStyle.Top, Height = 44, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = "Загрузка Яндекс Музыки…" };
        connect = new Button { Text = "Подключить", AutoSize = true, Enabled = false };
        forget = new Button { Text = "Забыть вход", AutoSize = true, Enabled = false };
        timer = new Timer { Interval = 300 };
        // Redirects are not followed, so a redirect from the service is a non-success status and
        // Send raises StationError.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
        json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        obs = parent;
        OpenPage(mapping);
        Directory.CreateDirectory(profile);
        marker = Path.Combine(profile, "connected");
        // A marker file from a previous run restores the connected state without a new sign-in.
        linked = File.Exists(marker);
        // The radio script is an embedded resource; RequestMusic wraps it and appends the previous
        // IDs and the reply call.
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("station.js")))
        {
            script = reader.ReadToEnd();
        }
        Text = "Zalnera · Яндекс Музыка · OBS";
        Size = new System.Drawing.Size(1020, 760);
        MinimumSize = new System.Drawing.Size(620, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Segoe UI", 10);
        BackColor = System.Drawing.Color.FromArgb(30, 32, 41);
        ForeColor = System.Drawing.Color.White;
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Padding = new Padding(5)
        };
        var home = new Button
        {
            Text = "Яндекс Музыка",
            AutoSize = true
        };
        var hide = new Button
        {
            Text = "Скрыть в OBS",
            AutoSize = true
        };
        bar.Controls.AddRange(new Control[]
        {
            home,
            connect,
            hide,
            forget
        });
        foreach (var control in bar.Controls.OfType<Control>())
        {
            control.ForeColor = System.Drawing.Color.Black;
            control.BackColor = System.Drawing.Color.White;
        }

        Controls.Add(web);
        Controls.Add(status);
        Controls.Add(bar);
        home.Click += (s, e) =>
        {
            // Navigating is possible only once EnsureMusic has created the browser core.
            if (ready) web.CoreWebView2.Navigate(Music);
        };
        hide.Click += (s, e) =>
        {
            Hide();
        };
        connect.Click += async (s, e) =>
        {
            // The same button disconnects when already linked; Stop(false) keeps the browser
            // session.
            if (linked)
            {
                await Stop(false);
                return;
            }

            if (!AtMusic())
            {
                status.Text = "Вернитесь в Яндекс Музыку после входа.";
                return;
            }

            // Connecting only sets flags and resets next, so the next Tick sends the first radio
            // request at once.
            linked = true;
            checking = true;
            next = DateTime.MinValue;
            status.Text = "Проверяем персональную волну…";
            RefreshButtons();
        };
        forget.Click += async (s, e) =>
        {
            if (MessageBox.Show("Выйти из Яндекса в этой копии OBS и удалить данные входа?", "Zalnera", MessageBoxButtons.YesNo) == DialogResult.Yes)
                await Stop(true);
        };
        // Closing by the user only hides the window; a real close happens only when Tick sets
        // exiting.
        FormClosing += (s, e) =>
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };
        timer.Tick += Tick;
        // Application.Run shows the form, so it starts fully transparent and off the taskbar, then
        // Shown hides it and restores those values, which avoids a visible flash.
        Opacity = 0;
        ShowInTaskbar = false;
        Shown += (s, e) =>
        {
            Hide();
            Opacity = 1;
            ShowInTaskbar = true;
            timer.Start();
        };
    }

    /// <summary>
    /// Starts the browser once; the opening flag covers concurrent awaits from Tick and the
    /// buttons, and ready stays false after a failure so a later call tries again.
    /// </summary>
    async Task EnsureMusic()
    {
        if (opening || ready) return;
        opening = true;
        try
        {
            // The browser profile lives under the app's profile folder, which Stop(true) wipes
            // through ClearBrowsingDataAsync.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView"));
            await web.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = web.CoreWebView2;
            core.IsMuted = true;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            // Downloads are refused and navigation is limited to hosts accepted by Allowed; popups
            // open in the same view, and only when allowed.
            core.DownloadStarting += (s, e) => e.Cancel = true;
            core.NavigationStarting += (s, e) =>
            {
                if (!Allowed(e.Uri)) e.Cancel = true;
            };
            core.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                if (Allowed(e.Uri)) core.Navigate(e.Uri);
            };
            core.NavigationCompleted += (s, e) =>
            {
                if (!e.IsSuccess)
                {
                    status.Text = "Не удалось открыть Яндекс. Нажмите «Яндекс Музыка» для повтора.";
                }
                else if (!linked)
                    status.Text = "Войдите на странице Яндекса, затем нажмите «Подключить». Звук страницы отключён.";
            };
            // Messages from page scripts arrive in Receive.
            core.WebMessageReceived += Receive;
            // Set before the first navigation so button state and AtMusic reflect a usable
            // browser.
            ready = true;
            RefreshButtons();
            core.Navigate(Music);
        }
        catch (Exception x)
        {
            status.Text = "Ошибка WebView2: " + x.Message;
            Report(3);
        }
        finally
        {
            opening = false;
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs on the default port whose host is one of the three domains
    /// or a subdomain of one; for example a subdomain of yandex.ru passes, while an http URL or one
    /// with an explicit non-default port fails.
    /// </summary>
    static bool Allowed(string address)
    {
        Uri u;
        return Uri.TryCreate(address, UriKind.Absolute, out u) && u.Scheme == "https" && u.IsDefaultPort &&
               new[] { "yandex.ru", "yandex.com", "ya.ru" }.Any(h => u.Host == h || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A plain prefix check on the current page URL against the music root.
    /// </summary>
    bool AtMusic()
    {
        return ready && web.CoreWebView2.Source.StartsWith(Music, StringComparison.Ordinal);
    }

    void Reveal()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Both buttons stay disabled until the browser is ready and while a request is running.
    /// </summary>
    void RefreshButtons()
    {
        connect.Enabled = forget.Enabled = ready && !busy;
        connect.Text = linked ? "Отключить" : "Подключить";
    }

    /// <summary>
    /// Clears the link and request state before awaiting, so ticks that arrive meanwhile do
    /// nothing; any failure, including the off call to the service, only changes the status text.
    /// </summary>
    async Task Stop(bool erase)
    {
        linked = checking = false;
        busy = true;
        waiting = null;
        previous = new string[0];
        RefreshButtons();
        try
        {
            File.Delete(marker);
            if (erase)
            {
                await web.CoreWebView2.Profile.ClearBrowsingDataAsync();
                web.CoreWebView2.Navigate(Music);
            }

            // Tells the service to stop, by sending mode off with no batch, only when a valid
            // config is active.
            if (config != null && config.mode == "station") await Send(config, null, true);
            status.Text = erase ? "Данные входа удалены." : "Волна отключена. Вход сохранён.";
        }
        catch
        {
            status.Text = "Проверьте соединение с локальным Zalnera и повторите отключение.";
        }
        finally
        {
            busy = false;
            RefreshButtons();
        }
    }

    /// <summary>
    /// Starts a request whose reply arrives later in Receive; the caller has already set busy, and
    /// Receive, the deadline check in Tick, or Retry clears it.
    /// </summary>
    async Task RequestMusic()
    {
        if (!AtMusic())
        {
            Retry("Вернитесь в Яндекс Музыку.", 15);
            return;
        }

        // A new token per request means a late reply to an abandoned request is ignored.
        waiting = Guid.NewGuid().ToString("N");
        deadline = DateTime.UtcNow.AddSeconds(15);
        // The wrapper does nothing outside the music origin; any script failure becomes error
        // 'failed', which Receive rejects for lacking IDs.
        await web.CoreWebView2.ExecuteScriptAsync(
            "(()=>{if(location.origin!=='https://music.yandex.ru')return;" + script +
            "\nprevious=" + json.Serialize(previous) + ";" +
            "station().catch(()=>({error:'failed'})).then(x=>window.chrome.webview.postMessage({...x,request:'" + waiting + "'}));})()");
    }

    /// <summary>
    /// Handles the page's reply; the checks are ordered so that only a reply carrying the current
    /// token clears waiting.
    /// </summary>
    async void Receive(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (waiting == null || !e.Source.StartsWith(Music, StringComparison.Ordinal) || !AtMusic()) return;
        try
        {
            string message = e.WebMessageAsJson;
            // Rejects oversized messages before parsing; twelve 15-digit IDs plus fields fit well
            // under 2048 characters.
            if (message.Length > 2048) return;
            Batch batch = json.Deserialize<Batch>(message);
            if (batch == null || batch.request != waiting) return;
            waiting = null;
            // An auth error undoes the connection fully, including the marker, and reports code 2,
            // which signals sign-in is needed.
            if (batch.error == "auth")
            {
                linked = checking = false;
                File.Delete(marker);
                Report(2);
                Retry("Яндекс не подтвердил вход. Войдите в Музыку и нажмите «Подключить».", 15);
                return;
            }
            // A valid batch holds 1 to 12 IDs of 1 to 15 digits each; for example ["123","4567"]
            // passes, but an empty array or an ID with a letter leads to a retry in 15 seconds.
            if (batch.ids == null || batch.ids.Length < 1 || batch.ids.Length > 12 || batch.ids.Any(x => !Regex.IsMatch(x, "^[0-9]{1,15}$")))
            {
                Retry("Яндекс не вернул треки. Проверьте вход и подписку. Повтор через 15 секунд.", 15);
                return;
            }
            // A first good batch confirms the sign-in, so the marker is written only now.
            if (!File.Exists(marker)) File.WriteAllText(marker, "on");
            checking = false;
            // Without an active station config the probe only confirms the link; a 0-second retry
            // lets the next tick go on at once.
            if (config == null || config.mode != "station")
            {
                Retry("Яндекс подключён. Выберите Яндекс Музыку и включите волну в доке Zalnera.", 0);
                return;
            }
            // previous is updated only after the service accepts the batch, so a failed send
            // repeats with the old exclusions.
            State state = await Send(config, batch.ids, false);
            previous = batch.ids;
            Done(state);
        }
        catch (StationError x)
        {
            Report(3);
            Retry(x.Message, 5);
        }
        catch
        {
            Report(3);
            Retry("Не удалось пополнить очередь. Повтор через 15 секунд.", 15);
        }
    }

    /// <summary>
    /// Reports code 1 when the service's source is active and 0 when it is not, then checks again
    /// in 5 seconds.
    /// </summary>
    void Done(State state)
    {
        Report(state.active ? 1 : 0);
        Retry(state.active
            ? "Подключено · в запасе: " + state.count + ". Окно можно скрыть. Для управления — док Zalnera."
            : "Ждём активный источник Zalnera…", 5);
    }

    /// <summary>
    /// The common exit of each request path: it drops the pending token, schedules the next attempt
    /// and unblocks the buttons.
    /// </summary>
    void Retry(string message, int seconds = 15)
    {
        waiting = null;
        status.Text = message;
        next = DateTime.UtcNow.AddSeconds(seconds);
        busy = false;
        RefreshButtons();
    }

    /// <summary>
    /// Carries a message ready to show; callers retry after 5 seconds instead of the generic 15.
    /// </summary>
    class StationError : Exception
    {
        public StationError(string message) : base(message) { }
    }

    /// <summary>
    /// Reply from the service: count is how many tracks are queued; active says whether its source
    /// is live.
    /// </summary>
    class State
    {
        public int count { get; set; }
        public bool active { get; set; }
    }

    class Batch
    {
        public string[] ids { get; set; }
        public string error { get; set; }
        public string request { get; set; }
    }

    /// <summary>
    /// Parsed shared config; host and the two 64-hex keys identify the channel, and db is a level
    /// between -61 and 0.
    /// </summary>
    class Config
    {
        public string host, obs, guest, mode;
        public int db;
    }

    // --- контракт страницы с плагином ---
    void OpenPage(IntPtr mapping)
    {
        IntPtr duplicated;
        // Copies the parent's mapping handle into this process, then maps the first 4096 bytes for
        // reading and writing; the copy is closed right after mapping because the view stays valid
        // on its own.
        if (!DuplicateHandle(obs.Handle, mapping, Process.GetCurrentProcess().Handle, out duplicated, 0, false, 0x2))
            throw new IOException("OBS: не удалось открыть настройки волны");
        page = MapViewOfFile(duplicated, 0x6, 0, 0, (UIntPtr)4096);
        CloseHandle(duplicated);
        if (page == IntPtr.Zero) throw new IOException("Нет связи с плагином Zalnera");
        // The view is unmapped and the HTTP client disposed only when the form really closes.
        FormClosed += (s, e) =>
        {
            UnmapViewOfFile(page);
            page = IntPtr.Zero;
            http.Dispose();
        };
    }

    /// <summary>
    /// Writes a status code at offset 8: 0 idle or inactive, 1 active, 2 sign-in or music page
    /// needed, 3 error.
    /// </summary>
    void Report(int code)
    {
        if (page != IntPtr.Zero) Marshal.WriteInt32(page, 8, code);
    }

    /// <summary>
    /// Reads the config string at offset 12 under a version check: an odd version at offset 0 means
    /// the writer is mid-update, and a version that changes during the read discards the result
    /// without recording it, so the next tick reads again.
    /// </summary>
    Config ReadConfig()
    {
        int now = Marshal.ReadInt32(page);
        if ((now & 1) != 0 || now == version) return config;
        string raw = Marshal.PtrToStringAnsi(IntPtr.Add(page, 12), 256).Split('\0')[0];
        if (now != Marshal.ReadInt32(page)) return config;
        // The version is recorded before validation, so an invalid string yields null until the
        // writer bumps the version.
        version = now;
        // Expects five fields: host|key|key|mode|db; for example host|64 hex|64 hex|0|-12 gives a
        // station config with db -12.
        var fields = raw.Split('|');
        if (fields.Length != 5 || (fields[0] != "https://zalnera.example" && fields[0] != "http://localhost:5180" && fields[0] != "http://localhost:5197") ||
            !Regex.IsMatch(fields[1], "^[a-f0-9]{64}$") || !Regex.IsMatch(fields[2], "^[a-f0-9]{64}$"))
            return null;
        int mode;
        if (!int.TryParse(fields[3], out mode) || mode < 0 || mode > 2) return null;
        int db;
        if (!int.TryParse(fields[4], out db) || db < -61 || db > 0) return null;
        // Only mode 0 gives a config; modes 1 and 2 pass the range check but still yield null.
        if (mode != 0) return null;
        return new Config { host = fields[0], obs = fields[1], guest = fields[2], mode = "station", db = db };
    }

    /// <summary>
    /// Posts to the service; with no batch it serves as a status poll, and with off set it asks the
    /// service to stop.
    /// </summary>
    async Task<State> Send(Config c, object batch = null, bool off = false)
    {
        using (HttpRequestMessage r = new HttpRequestMessage(HttpMethod.Post, c.host + "/obs-wave"))
        {
            r.Headers.Add("Origin", c.host);
            // The batch is serialized as given; null sends no tracks.
            r.Content = new StringContent(json.Serialize(new { obs = c.obs, guest = c.guest, mode = off ? "off" : c.mode, db = c.db, batch = batch }), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await http.SendAsync(r))
            {
                // A 403 means the keys were refused, and other failures report the status code;
                // both raise StationError, while network errors propagate as other exceptions.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    throw new StationError("Zalnera отклонил доступ. Проверьте обе ссылки одного канала в свойствах источника.");
                if (!response.IsSuccessStatusCode)
                    throw new StationError("Ошибка Zalnera (HTTP " + (int)response.StatusCode + "). Повтор через 5 секунд.");
                return json.Deserialize<State>(await response.Content.ReadAsStringAsync());
            }
        }
    }

    /// <summary>
    /// Runs every 300 ms on the UI thread; ticking prevents overlap while an earlier tick is still
    /// awaiting.
    /// </summary>
    async void Tick(object sender, EventArgs e)
    {
        if (ticking || exiting) return;
        ticking = true;
        try
        {
            // Offset 4 holds a command from the parent: negative means exit, and positive means
            // show the window, except 2, which is only acknowledged by resetting it to zero.
            int seq = Marshal.ReadInt32(page, 4);
            if (obs.HasExited || seq < 0)
            {
                timer.Stop();
                exiting = true;
                Close();
                return;
            }
            if (seq > 0)
            {
                Marshal.WriteInt32(page, 4, 0);
                if (seq != 2)
                {
                    Reveal();
                    await EnsureMusic();
                }
            }

            // Прерванный или устаревший запрос больше не блокирует следующий.
            if (waiting != null && DateTime.UtcNow > deadline)
            {
                // A request past its deadline is given up so a missing reply cannot leave busy
                // set.
                Report(3);
                Retry("Яндекс не ответил. Повтор через 15 секунд.", 15);
            }
            // Reference inequality detects a newly parsed config, including a change to or from
            // null.
            Config c = ReadConfig();
            if (c != config)
            {
                Config old = config;
                config = c;
                next = DateTime.MinValue;
                // When the channel or mode changes, the old channel is told to stop; this is best
                // effort, and failures are swallowed.
                if (old != null && (c == null || c.host != old.host || c.obs != old.obs || c.mode != old.mode))
                {
                    previous = new string[0];
                    Report(0);
                    if (waiting != null)
                    {
                        waiting = null;
                        busy = false;
                        RefreshButtons();
                    }
                    try
                    {
                        await Send(old, null, true);
                    }
                    catch { }
                }
            }
            // Nothing more runs while a request is pending or before the scheduled time.
            if (busy || DateTime.UtcNow < next) return;
            // A connect probe takes priority over the service poll and needs no config.
            if (checking && AtMusic())
            {
                busy = true;
                RefreshButtons();
                await RequestMusic();
                return;
            }
            if (c == null) return;

            // Station mode needs a sign-in: without a link it reports code 2 and reveals the
            // browser once per run.
            if (c.mode == "station")
            {
                if (!linked)
                {
                    Report(2);
                    if (!prompted)
                    {
                        prompted = true;
                        Reveal();
                        await EnsureMusic();
                    }
                    return;
                }
                if (!ready)
                {
                    await EnsureMusic();
                    // If the browser failed to start, the next attempt comes 15 seconds later.
                    if (!ready) next = DateTime.UtcNow.AddSeconds(15);
                    return;
                }
                if (!AtMusic())
                {
                    Report(2);
                    return;
                }
            }

            // Polls the service's queue level before fetching more tracks.
            State state = await Send(c);
            // Fetches only when the source is active and fewer than 3 tracks are queued; for
            // example an active source with a count of 2 triggers a radio request, while a count
            // of 3 only refreshes status.
            if (!state.active || state.count >= 3)
            {
                Done(state);
                return;
            }
            if (c.mode == "station")
            {
                busy = true;
                RefreshButtons();
                await RequestMusic();
                return;
            }
        }
        catch (StationError x)
        {
            Report(3);
            Retry(x.Message, 5);
        }
        catch
        {
            Report(3);
            Retry("Не удалось связаться с Zalnera. Повтор через 5 секунд.", 5);
        }
        finally
        {
            ticking = false;
        }
    }

    /// <summary>
    /// Win32 imports for sharing the parent's memory page.
    /// </summary>
    [DllImport("kernel32.dll")]
    static extern bool DuplicateHandle(IntPtr src, IntPtr handle, IntPtr dest, out IntPtr copy, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll")]
    static extern IntPtr MapViewOfFile(IntPtr h, uint access, uint hi, uint lo, UIntPtr size);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll")]
    static extern bool UnmapViewOfFile(IntPtr p);
}
