/*
 * Tests of the installer's and the station's jobs, run under Mono and Xvfb from build/station/,
 * beside the station and the stand-ins that build.sh puts there. The installer and the station's
 * start run as programs, and their message boxes are answered with xdotool. The station's window
 * then runs in this process on a shared page made here, as the OBS plug-in makes it, against the
 * music-site and Zalnera service stand-ins from stubs/. Prints one line a test and exits with 1
 * when any fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

internal static class Tests
{
    const string Music = "https://music.yandex.ru/", Title = "Zalnera · Яндекс Музыка · OBS";
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string Stubs = Path.Combine(Here, "..", "..", "stubs");
    static readonly string Station = Path.Combine(Here, "ZalneraStation.exe");
    /// <summary>
    /// Install folder of the OBS plug-in; Installer deletes it first, so each of its runs starts
    /// empty.
    /// </summary>
    static readonly string Plugin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "obs-studio", "plugins", "zalnera", "bin", "64bit");
    /// <summary>
    /// Main deletes this profile folder before any test, so Connect begins signed out and unlinked.
    /// </summary>
    static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalnera", "StationLab");
    static readonly string Marker = Path.Combine(Profile, "connected"), Cookies = Path.Combine(Profile, "WebView", "Cookies");
    static readonly string Obs = new string('a', 64), Guest = new string('b', 64);
    /// <summary>
    /// Config in the form address|key|key|mode|level; Restart makes each invalid variant by
    /// changing one part of it.
    /// </summary>
    static readonly string Good = "http://localhost:5180|" + Obs + "|" + Guest + "|0|-12";
    static readonly List<string> service = new List<string>();
    static int passed, failed;
    /// <summary>
    /// Base of the shared 4096-byte mapping; fd is the memfd passed to the station.
    /// </summary>
    static IntPtr page;
    static int fd;

    static void Check(string name, bool ok)
    {
        if (ok) passed++;
        else failed++;
        Console.WriteLine((ok ? "ok   " : "FAIL ") + name);
    }

    /// <summary>
    /// Polls the condition, handling this thread's window messages meanwhile, so that a station
    /// running here goes on with its ticks and replies.
    /// </summary>
    static bool Until(Func<bool> condition, int seconds = 20)
    {
        // Polls every 100 ms, and checks once more after the deadline so a condition that turns
        // true during the last sleep still counts.
        for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
        {
            Application.DoEvents();
            if (condition()) return true;
        }
        return condition();
    }

    static Process Start(string file, string arguments, List<string> output)
    {
        Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        process.OutputDataReceived += (s, e) =>
        {
            // OutputDataReceived fires on a pool thread and gives null at end of stream, so lines
            // are added under the same lock that Count and Batches take.
            if (e.Data != null) lock (output) output.Add(e.Data);
        };
        process.BeginOutputReadLine();
        return process;
    }

    static int Count(List<string> output, string text)
    {
        lock (output) return output.Count(x => x.Contains(text));
    }

    /// <summary>
    /// The ids of each batch that the service stand-in took, in order.
    /// </summary>
    static List<string[]> Batches()
    {
        // A batch line yields each quoted run of digits as an id; for example a line holding batch
        // ['12', '7'] gives {"12", "7"}.
        lock (service) return service.Where(x => x.Contains("batch [")).Select(x => Regex.Matches(x, "'([0-9]+)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray()).ToList();
    }

    static string Xdotool(string arguments)
    {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output.Trim();
        }
    }

    /// <summary>
    /// A visible window with the title, or an empty string; titles are compared here because
    /// xdotool's patterns do not match the Cyrillic ones.
    /// </summary>
    static string Window(string title)
    {
        // Finds visible windows whose names start with Zalnera, then keeps the first whose full
        // name equals the title.
        return Xdotool("search --onlyvisible --name ^Zalnera").Split('\n').FirstOrDefault(x => x != "" && Xdotool("getwindowname " + x) == title) ?? "";
    }

    /// <summary>
    /// Waits for a message box, presses the keys in it, and waits for it to go.
    /// </summary>
    static bool Answer(string title, string keys)
    {
        string window = "";
        // The assignment inside the lambda keeps the id of the box that was found.
        if (!Until(() => (window = Window(title)) != "")) return false;
        // Gives the box a moment after it appears before keys are sent to it.
        Thread.Sleep(500);
        Xdotool("key --window " + window + " " + keys);
        // Succeeds when no box with this title exists or another one has taken its place, so
        // consecutive boxes that share a title can be answered in turn.
        return Until(() => Window(title) != window);
    }

    /// <summary>
    /// Runs the installer and answers its message boxes in turn; true when it then exits.
    /// </summary>
    static bool Setup(params string[] answers)
    {
        using (Process setup = Process.Start("mono", "\"" + Path.Combine(Here, "..", "ZalneraSetup.exe") + "\""))
        {
            // All stops at the first box that never appears, and the installer is then killed
            // rather than awaited.
            bool answered = answers.All(x => Answer("Zalnera · OBS Studio x64", x));
            if (answered && setup.WaitForExit(20000)) return true;
            setup.Kill();
            return false;
        }
    }

    static string[] Installed()
    {
        // No plug-in folder counts as zero installed files.
        return Directory.Exists(Plugin) ? Directory.GetFiles(Plugin, "*", SearchOption.AllDirectories) : new string[0];
    }

    static void Installer()
    {
        if (Directory.Exists(Plugin)) Directory.Delete(Plugin, true);
        string station = Path.Combine(Plugin, "ZalneraStation", "ZalneraStation.exe"), plugin = Path.Combine(Plugin, "zalnera.dll");
        // The installed station must be byte for byte the one beside the tests.
        Func<bool> current = () => File.ReadAllBytes(station).SequenceEqual(File.ReadAllBytes(Station));
        Check("installer: a fresh install (OK) puts the five files in place",
            Setup("Return", "Return") && Installed().Length == 5 && File.Exists(plugin) && current());
        // Marks the station as out of date so the next checks can tell whether it was replaced or
        // left alone.
        File.WriteAllText(station, "old");
        Check("installer: Cancel leaves everything", Setup("Escape") && Installed().Length == 5 && File.ReadAllText(station) == "old");
        Check("installer: Yes updates the files and leaves no staged copies or backups",
            Setup("Return", "Return") && Installed().Length == 5 && current());
        // A folder in the plug-in's place makes its swap fail after the other four are replaced.
        File.WriteAllText(station, "old");
        File.Delete(plugin);
        Directory.CreateDirectory(plugin);
        Check("installer: a failed swap rolls back the replaced files and shows the error",
            Setup("Return", "Return") && Installed().Length == 4 && File.ReadAllText(station) == "old");
        Directory.Delete(plugin);
        File.WriteAllText(plugin, "old");
        // Tab moves the focus to No before Return presses it.
        Check("installer: No removes the listed files", Setup("Tab Return", "Return") && Installed().Length == 0);
        string copy = Path.Combine(Path.GetTempPath(), "obs64");
        // A copy of sleep named obs64 gives a running process with that name for 60 seconds.
        File.Copy("/bin/sleep", copy, true);
        using (Process obs = Process.Start(copy, "60"))
        {
            Check("installer: while obs64 runs it refuses and installs nothing", Setup("Return") && Installed().Length == 0);
            obs.Kill();
        }
    }

    static void Launch()
    {
        // The station gets this test's id as its parent, so it sees a parent not named obs64.
        using (Process station = Process.Start("mono", "\"" + Station + "\" " + Process.GetCurrentProcess().Id + " 3"))
            Check("station: under a parent not named obs64 it exits silently", station.WaitForExit(30000) && station.ExitCode == 0);
        using (Process station = Process.Start("mono", "\"" + Station + "\""))
            Check("station: missing arguments show a message box", Answer("Zalnera · Яндекс Музыка", "Return") && station.WaitForExit(20000));

        var output = new List<string>();
        Process obs = Start(Path.Combine(Here, "..", "obs64"), "\"" + Station + "\" \"" + Good + "\"", output);
        bool prompted = Until(() => Count(output, "status 2") > 0 && Window(Title) != "", 40);
        obs.StandardInput.WriteLine("exit");
        Check("obs64 stand-in: the station starts, asks for sign-in with status 2, and closes on exit",
            prompted && Until(() => Count(output, "station exited 0") > 0));
        output.Clear();
        // Starts without a config this time, so that only show brings the window up.
        obs = Start(Path.Combine(Here, "..", "obs64"), "\"" + Station + "\"", output);
        Until(() => Count(output, "started") > 0);
        // Leaves the station time to settle hidden before show is sent.
        Thread.Sleep(3000);
        obs.StandardInput.WriteLine("show");
        bool shown = Until(() => Window(Title) != "", 40);
        obs.StandardInput.WriteLine("quit");
        Check("obs64 stand-in: show reveals the window, and the station closes when OBS exits", shown && Until(() => Window(Title) == ""));
    }

    [DllImport("libc")]
    static extern int memfd_create(string name, uint flags);

    [DllImport("libc")]
    static extern int ftruncate(int fd, long length);

    [DllImport("libc")]
    static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, long offset);

    /// <summary>
    /// Reads a 32-bit field of the shared page at a byte offset.
    /// </summary>
    static int Int(int offset)
    {
        return Marshal.ReadInt32(page, offset);
    }

    static void Put(int offset, int value)
    {
        Marshal.WriteInt32(page, offset, value);
    }

    /// <summary>
    /// Writes the config string as the plug-in does, with an odd version while writing.
    /// </summary>
    static void Configure(string text, bool finish = true)
    {
        // Moves the version from even to odd, for example 4 to 5, while the text is written, and
        // to 6 when finished; with finish false it stays odd.
        Put(0, Int(0) + 1);
        byte[] bytes = new byte[256];
        // Zero-pads the text to the full 256 bytes, which also clears a longer config written
        // before.
        Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
        Marshal.Copy(bytes, 0, IntPtr.Add(page, 12), 256);
        if (finish) Put(0, Int(0) + 1);
    }

    static object Field(Form station, string name)
    {
        // Reads a private instance field of the station by name.
        return station.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(station);
    }

    static string Status(Form station)
    {
        return ((Label)Field(station, "status")).Text;
    }

    static string Source(Form station)
    {
        return ((WebView2)Field(station, "web")).CoreWebView2.Source;
    }

    static void Navigate(Form station, string address)
    {
        ((WebView2)Field(station, "web")).CoreWebView2.Navigate(address);
    }

    /// <summary>
    /// Shows the window, as a click needs, and clicks the button with the text once it is enabled.
    /// </summary>
    static void Click(Form station, string text)
    {
        // Command 1 shows the window, since buttons are clicked only on the shown form.
        Put(4, 1);
        // Looks among the siblings of the connect control, and throws when no button has the text,
        // which Run then reports as a failure.
        Func<Button> button = () => ((Control)Field(station, "connect")).Parent.Controls.OfType<Button>().First(x => x.Text == text);
        Until(() => station.Visible && button().Enabled);
        button().PerformClick();
    }

    /// <summary>
    /// Runs a station in this process, as Main runs it under OBS, with the test body once it is
    /// shown; then sends it the exit command and returns when it has closed.
    /// </summary>
    static void Run(Action<Form> body)
    {
        // Loads the station assembly and calls its non-public constructor with this process and
        // the memfd, as Main does with OBS.
        Type type = Assembly.LoadFrom(Station).GetType("Station");
        var station = (Form)Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { Process.GetCurrentProcess(), new IntPtr(fd) }, null);
        // The body runs after Shown, so that the station's own Shown handler has hidden the form.
        station.Shown += (s, e) => station.BeginInvoke((Action)(() =>
        {
            try
            {
                body(station);
            }
            catch (Exception x)
            {
                Check("station run: " + x, false);
            }
            // Command -1 makes the station close, which ends Application.Run even when the body
            // failed.
            Put(4, -1);
        }));
        Application.Run(station);
        station.Dispose();
        // Clears the exit command so that the next Run does not close at once.
        Put(4, 0);
    }

    static void Connect()
    {
        Run(station =>
        {
            // Command 2 should only be reset to 0 and leave the window hidden.
            Put(4, 2);
            Check("station: acknowledge only resets the command", Until(() => Int(4) == 0) && !station.Visible);
            Put(4, 1);
            // Command 1 shows the form on the music root, and the status asks for sign-in.
            bool shown = Until(() => station.Visible && Source(station) == Music && Status(station).StartsWith("Войдите"));
            station.Close();
            // Closing by hand must hide the form and not dispose it.
            bool closed = Until(() => !station.Visible) && !station.IsDisposed;
            Click(station, "Скрыть в OBS");
            Check("station: show opens the music root; closing by hand and Скрыть в OBS only hide it",
                shown && closed && Until(() => !station.Visible));
            // Plain http, another port and a longer host name each go to the browser before one
            // allowed address.
            foreach (string address in new[] { "http://music.yandex.ru/", "https://music.yandex.ru:8443/", "https://music.yandex.ru.example.com/" })
                Navigate(station, address);
            Navigate(station, "https://passport.ya.ru/");
            Check("station: the browser refuses addresses that are not https on the allowed hosts",
                Source(station) == "https://passport.ya.ru/" && Until(() => Status(station).StartsWith("Войдите")));
            Click(station, "Яндекс Музыка");
            Until(() => Source(station) == Music);
            Click(station, "Подключить");
            Check("station: Подключить without sign-in reports 2 and drops the link",
                Until(() => Int(8) == 2 && Status(station).Contains("не подтвердил")) && !(bool)Field(station, "linked") && !File.Exists(Marker));

            Navigate(station, "https://passport.yandex.ru/auth?login=alice");
            Until(() => File.Exists(Cookies));
            Click(station, "Яндекс Музыка");
            Configure(Good);
            Click(station, "Подключить");
            Check("station: after sign-in Подключить writes the marker, fills the queue and reports 1",
                Until(() => Int(8) == 1 && Batches().Count == 1) && File.Exists(Marker));
            Check("station: a later batch leaves out the previous ids",
                Until(() => Batches().Count == 2, 40) && !Batches()[0].Intersect(Batches()[1]).Any());
        });
    }

    static void Restart()
    {
        Run(station =>
        {
            // Counts batches before this run, so that only new ones prove the queue is filled
            // after the restart.
            int batches = Batches().Count;
            Check("station: a restart with the marker stays connected and fills the queue",
                (bool)Field(station, "linked") && Until(() => Batches().Count > batches && Int(8) == 1, 40));

            // An odd version keeps the config; a mode other than 0, a host or key that is not
            // accepted, or a level out of range gives none, and reports 0.
            Configure("http://localhost:5180|" + Obs + "|" + Guest + "|1|-12", false);
            // For 2 s, while the version is odd, the config must stay as it was.
            bool kept = !Until(() => Field(station, "config") == null, 2);
            // Making the version even lets the station read the mode-1 config, which it must
            // refuse.
            Put(0, Int(0) + 1);
            bool rules = kept && Until(() => Field(station, "config") == null && Int(8) == 0);
            foreach (string text in new[] { "http://localhost:5181|" + Obs + "|" + Guest + "|0|-12", "http://localhost:5180|" + Obs + "|" + Guest.ToUpper() + "|0|-12", Good.Replace("-12", "-62") })
            {
                // Each bad config follows a good one, so the check sees the config drop from set
                // to none.
                Configure(Good);
                rules &= Until(() => Field(station, "config") != null);
                Configure(text);
                rules &= Until(() => Field(station, "config") == null);
            }
            Check("station: only a whole, valid mode-0 config is read", rules);

            Configure(Good);
            Until(() => Int(8) == 1);
            // Counts the off calls so far, so that just one more is expected after the two channel
            // changes below.
            int offs = Count(service, "mode off");
            // A key the service was not started with makes it refuse access with 403.
            Configure(Good.Replace(Obs, new string('c', 64)));
            bool forbidden = Until(() => Int(8) == 3 && Status(station).Contains("отклонил доступ"));
            // Points at the listener that always answers HTTP 500.
            Configure("http://localhost:5197|" + Obs + "|" + Guest + "|0|-12");
            bool failing = Until(() => Int(8) == 3 && Status(station).Contains("HTTP 500"));
            Check("station: a change of channel sends off to the old one; 403 and other HTTP errors show their messages and report 3",
                forbidden && failing && Count(service, "mode off") == offs + 1);

            Configure(Good);
            Until(() => Int(8) == 1);
            offs = Count(service, "mode off");
            Click(station, "Отключить");
            Check("station: Отключить sends off and keeps the sign-in",
                Until(() => Count(service, "mode off") == offs + 1 && Status(station).Contains("Вход сохранён")) && File.Exists(Cookies) && !(bool)Field(station, "linked"));
            // The click opens a confirmation box that holds the UI thread, so it is answered from
            // another thread.
            new Thread(() => Answer("Zalnera", "Return")).Start();
            Click(station, "Забыть вход");
            Check("station: Забыть вход clears the sign-in and sends off",
                Until(() => Count(service, "mode off") == offs + 2) && !File.Exists(Cookies));
        });
    }

    [STAThread]
    static int Main()
    {
        var site = new List<string>();
        var stand = new[]
        {
            Start("python3", "-u \"" + Path.Combine(Stubs, "music_site.py") + "\"", site),
            Start("python3", "-u \"" + Path.Combine(Stubs, "zalnera_service.py") + "\" " + Obs + " " + Guest + " --pace 1", service)
        };
        // Another channel's service that fails every call.
        var failing = new HttpListener();
        failing.Prefixes.Add("http://localhost:5197/");
        failing.Start();
        new Thread(() =>
        {
            for (;;)
            {
                HttpListenerContext context = failing.GetContext();
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        try
        {
            if (Directory.Exists(Profile)) Directory.Delete(Profile, true);
            Installer();
            Launch();
            // The page is made after Launch, since only Connect and Restart use it.
            fd = memfd_create("zalnera-page", 0);
            ftruncate(fd, 4096);
            // Maps the page read-write and shared (3 and 1 in Linux), so the station sees these
            // writes.
            page = mmap(IntPtr.Zero, (UIntPtr)4096, 3, 1, fd, 0);
            // Restart must follow Connect, since it expects the marker and cookies from Connect.
            Connect();
            Restart();
        }
        finally
        {
            foreach (Process process in stand) process.Kill();
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // The exit code is 1 when any check failed.
        return failed == 0 ? 0 : 1;
    }
}
