/*
 * Runs the launcher's private Main through reflection on one STA thread and checks its effects
 * from outside: the single-instance mutex, the message boxes it shows, the URLs written to
 * browser.log, and the local endpoint at Home. The static constructor lays out the folder, sets
 * BROWSER and starts the UI pump. Run queues Main on that pump while a background step script
 * drives the launcher over HTTP and through the tray menu, answering each box as it appears. Tests
 * end the launcher by requesting exit/0 or through the tray's second item.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Each test runs Launcher.Main in this folder, laid out by stubs/install.sh, on one long-lived UI thread.
public class LauncherTests
{
    const string Home = "http://127.0.0.1:7860/";
    const string Single = @"Local\videtor.Desktop";
    const string NoBrowser = "مرورگر باز نشد.";
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string App = AppDomain.CurrentDomain.BaseDirectory + "/";
    static readonly string Log = App + "browser.log";
    static readonly BlockingCollection<Action> OnUi = new BlockingCollection<Action>();
    static SynchronizationContext uiContext;
    static ConcurrentQueue<string> boxes;
    static MethodInfo main;

    static LauncherTests()
    {
        Process.Start("sh", "\"" + App + "../../../../stubs/install.sh\" \"" + App + "\"").WaitForExit();
        // Each browser launch appends its URL as one line to browser.log instead of opening
        // anything.
        Environment.SetEnvironmentVariable("BROWSER", "sh -c 'echo $0 >> " + Log + "' %s");
        main = Type.GetType("Launcher, Launcher").GetMethod("Main", Hidden);
        // Queued actions run one at a time in order on this thread, so Main and the
        // synchronization context share it; being a background thread, it does not keep the
        // process alive.
        Thread thread = new Thread(() => { foreach (Action run in OnUi.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Created on the UI thread so Click's Post runs on the thread that runs Main.
        OnUi.Add(() => uiContext = new WindowsFormsSynchronizationContext());
    }

    // Runs Launcher.Main while `steps` run beside it; returns the texts of the boxes it showed, answered in turn.
    static string[] Run(Action steps, params DialogResult[] answers)
    {
        File.Delete(Log);
        boxes = new ConcurrentQueue<string>();
        Queue<DialogResult> answer = new Queue<DialogResult>(answers);
        // Left unstarted and run synchronously on the UI thread, so the test thread can poll it
        // with Wait.
        Task run = new Task(() => main.Invoke(null, null));
        OnUi.Add(run.RunSynchronously);
        Task stepping = Task.Run(steps);
        // Polls every 50 ms; 600 tries is about 30 seconds before the test fails.
        for (int tries = 0; !run.Wait(50); tries++)
        {
            Assert.True(tries < 600, "the launcher did not end");
            // If the step script threw, exit/0 ends the launcher and Wait rethrows the step's
            // exception.
            if (stepping.IsFaulted)
            {
                Get("exit/0");
                stepping.Wait();
            }
            // A box with this title whose DialogResult is still None is unanswered; its private
            // text is recorded, then it is closed on its own thread with the next queued answer,
            // or OK once answers run out.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "videtor" && f.DialogResult == DialogResult.None).ToArray())
            {
                boxes.Enqueue((string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box));
                box.Invoke((Action)(() => box.DialogResult = answer.Count > 0 ? answer.Dequeue() : DialogResult.OK));
            }
        }
        stepping.Wait();
        return boxes.ToArray();
    }

    /// <summary>
    /// Catches up to 100 failures, 100 ms apart (about 10 s); the 101st failure fails the filter
    /// and propagates.
    /// </summary>
    static T Retry<T>(Func<T> attempt)
    {
        for (int tries = 0; ; tries++)
        {
            try
            {
                return attempt();
            }
            catch when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Retrying lets Get("") wait for the launcher's endpoint to come up.
    /// </summary>
    static string Get(string path) => Retry(() => new WebClient().DownloadString(Home + path));

    // Clicks the running launcher's tray menu item on the UI thread.
    static void Click(int item)
    {
        // The first non-null context in the private thread table is taken as the launcher, giving
        // access to its private tray icon.
        Hashtable threads = (Hashtable)typeof(Application).GetNestedType("MWFThread", Hidden).GetField("threads", Hidden).GetValue(null);
        object launcher = threads.Values.Cast<object>().Select(t => t.GetType().GetField("context", Hidden).GetValue(t)).First(c => c != null);
        NotifyIcon tray = (NotifyIcon)launcher.GetType().GetField("tray", Hidden).GetValue(launcher);
        // Posted, not invoked, so the click runs on the UI thread without blocking the step
        // script.
        uiContext.Post(state => tray.ContextMenuStrip.Items[item].PerformClick(), null);
    }

    [Fact]
    public void Start()
    {
        string[] shown = Run(() =>
        {
            Get("");
            // A false WaitOne(0) from another thread shows the running launcher holds the mutex.
            Assert.False(Task.Run(() => new Mutex(false, Single).WaitOne(0)).Result);
            Get("exit/0");
        });
        Assert.Empty(shown);
        Assert.Equal(new[] { Home }, File.ReadAllLines(Log));
    }

    [Fact]
    public void SecondStart()
    {
        string[] shown;
        using (Mutex held = new Mutex(false, Single))
        {
            // With the mutex already held, the launcher shows one box and opens no browser, so
            // browser.log is never created.
            held.WaitOne();
            shown = Run(() => { });
            held.ReleaseMutex();
        }
        Assert.StartsWith(NoBrowser, Assert.Single(shown));
        Assert.False(File.Exists(Log));
    }

    [Fact]
    public void TrayOpen()
    {
        string[] shown = Run(() =>
        {
            Get("");
            Click(0);
            // Waits until the box is recorded before asking the launcher to exit.
            Retry(() => boxes.First());
            Get("exit/0");
        });
        Assert.StartsWith(NoBrowser, Assert.Single(shown));
    }

    [Fact]
    public void TrayExit()
    {
        // The first exit is answered No, so the second Get("") still succeeds; the second is
        // answered Yes, after which requests to Home throw WebException.
        string[] shown = Run(() =>
        {
            Get("");
            Click(1);
            Retry(() => boxes.First());
            Get("");
            Click(1);
        }, DialogResult.No, DialogResult.Yes);
        Assert.Equal(2, shown.Length);
        Assert.All(shown, text => Assert.EndsWith("برنامه بسته شود؟", text));
        Retry(() => Assert.Throws<WebException>(() => new WebClient().DownloadString(Home)));
    }

    [Fact]
    public void EngineWatch()
    {
        string[] shown = Run(() =>
        {
            Get("exit/3");
            Get("exit/5");
        });
        Assert.StartsWith("برنامه بسته شد.", Assert.Single(shown));
        Assert.Equal(new[] { Home }, File.ReadAllLines(Log));
    }

    [Fact]
    public void BrokenInstall()
    {
        // Removing this file breaks the install; finally restores it for the other tests.
        File.Move(App + "ffmpeg-bin.txt", App + "ffmpeg-bin.moved");
        try
        {
            Assert.StartsWith("برنامه باز نشد.", Assert.Single(Run(() => { })));
        }
        finally
        {
            File.Move(App + "ffmpeg-bin.moved", App + "ffmpeg-bin.txt");
        }
    }
}
