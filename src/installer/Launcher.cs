/*
 * Runs a single-instance Windows tray launcher that starts a Python server from the app's virtual
 * environment and opens its local address in the default browser. Main takes a named mutex without
 * waiting, and a second launch only opens the browser and returns. The constructor starts the
 * engine, builds the right-to-left tray menu, and starts a 500 ms timer that polls the engine. On
 * exit code 3 the timer restarts the engine without a browser; any other exit ends the message
 * loop, with a warning when the code is nonzero. ExitThreadCore removes the tray and kills a
 * still-running engine, once only.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal sealed class Launcher : ApplicationContext
{
    /// <summary>
    /// Must match the REEL_PORT value set in StartEngine; both use 7860.
    /// </summary>
    const string Home = "http://127.0.0.1:7860/";
    readonly NotifyIcon tray;
    Process engine;
    /// <summary>
    /// Set on the first teardown, so a second ExitThread call returns early instead of disposing
    /// the tray again.
    /// </summary>
    bool stopping;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        using Mutex single = new Mutex(false, @"Local\videtor.Desktop");
        bool acquired;
        try
        {
            acquired = single.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this thread, so the launch goes ahead.
            acquired = true;
        }
        if (!acquired)
        {
            // برنامه از قبل فعال است؛ ویرایشگر را دوباره در مرورگر باز می‌کند.
            OpenEditor();
            return;
        }
        try
        {
            using Launcher launcher = new Launcher();
            Application.Run(launcher);
        }
        catch
        {
            ShowError("برنامه باز نشد. از نصب‌کنندهٔ videtor برای نصب دوباره استفاده کنید.");
        }
        finally
        {
            // Reached only when acquired is true, so this thread owns the mutex it releases.
            single.ReleaseMutex();
        }
    }

    Launcher()
    {
        // Runs before the tray exists; if it throws, Main's catch shows the reinstall message and
        // no tray icon appears.
        StartEngine(false);

        // منوی راست‌چین (فارسی)
        ContextMenuStrip menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes };
        menu.Items.Add("باز کردن videtor", null, (sender, args) => OpenEditor());
        menu.Items.Add("خروج از videtor", null, (sender, args) =>
        {
            DialogResult answer = MessageBox.Show(
                "اگر رندر یا ویرایشی در حال انجام است، ابتدا صبر کنید تا تمام شود. برنامه بسته شود؟",
                "videtor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer == DialogResult.Yes)
            {
                ExitThread();
            }
        });
        tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "videtor",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (sender, args) => OpenEditor();

        // پایش موجودگی موتور
        Timer check = new Timer { Interval = 500 };
        check.Tick += (sender, args) =>
        {
            if (!engine.HasExited)
            {
                return;
            }
            int code = engine.ExitCode;
            // For example, exit 3 disposes the old process, starts a new one with --no-browser and
            // keeps the timer running; exit 0 shuts down quietly; exit 1 warns, then shuts down.
            if (code == 3)
            {
                // کد ۳: موتور بدون باز کردن دوبارهٔ مرورگر از نو راه‌اندازی می‌شود.
                engine.Dispose();
                engine = null;
                try
                {
                    StartEngine(true);
                    return;
                }
                catch
                {
                    // A failed restart is reported like an abnormal exit.
                    code = 1;
                }
            }
            check.Stop();
            if (code != 0)
            {
                ShowError("برنامه بسته شد. دوباره از منوی Start آن را اجرا کنید.");
            }
            ExitThread();
        };
        tray.Disposed += (sender, args) => check.Dispose();
        check.Start();
    }

    void StartEngine(bool noBrowser)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        // The file holds a folder that is put on PATH; if the file is missing, the read throws out
        // of StartEngine.
        string ffmpeg = File.ReadAllText(Path.Combine(root, "ffmpeg-bin.txt")).Trim();
        ProcessStartInfo psi = new ProcessStartInfo(
            Path.Combine(root, @".venv\Scripts\python.exe"),
            noBrowser ? "-B server.py --no-browser" : "-B server.py");
        psi.WorkingDirectory = root;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // Prepending the folder makes its ffmpeg win over any ffmpeg already on PATH.
        psi.EnvironmentVariables["PATH"] = ffmpeg + ";" + psi.EnvironmentVariables["PATH"];
        psi.EnvironmentVariables["REEL_PORT"] = "7860";
        psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        engine = new Process { StartInfo = psi };
        // Empty handlers plus the async reads below keep both redirected pipes drained, so the
        // child cannot stall on a full buffer.
        engine.OutputDataReceived += (sender, args) => { };
        engine.ErrorDataReceived += (sender, args) => { };
        engine.Start();
        engine.BeginOutputReadLine();
        engine.BeginErrorReadLine();
    }

    static void OpenEditor()
    {
        try
        {
            // Shell execution hands the URL to the default browser.
            Process.Start(new ProcessStartInfo(Home) { UseShellExecute = true });
        }
        catch
        {
            ShowError("مرورگر باز نشد. videtor را دوباره از منوی Start باز کنید.");
        }
    }

    static void ShowError(string message)
    {
        // RightAlign and RtlReading lay out the Persian text from right to left.
        MessageBox.Show(message, "videtor", MessageBoxButtons.OK, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    protected override void ExitThreadCore()
    {
        if (stopping)
        {
            return;
        }
        stopping = true;
        tray.Visible = false;
        tray.ContextMenuStrip.Dispose();
        // Disposing the tray raises Disposed, which disposes the polling timer.
        tray.Dispose();
        if (engine != null)
        {
            try
            {
                // If the engine exits between this check and Kill, the InvalidOperationException
                // is ignored.
                if (!engine.HasExited)
                {
                    engine.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            engine.Dispose();
        }
        base.ExitThreadCore();
    }
}
