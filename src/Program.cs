/*
 * Unpacks a zip embedded as the "payload" resource into a versioned runtime folder, then starts
 * the executable inside it with this process's arguments and returns. Main calls EnsureRuntime,
 * which returns a folder that is already complete or, while holding a named mutex, extracts under
 * a splash window on a worker thread and deletes other version folders. Main then calls Launch to
 * start the app. Extraction happens in a ".part" folder that is renamed into place only after the
 * app executable is found and the ready marker is written. The worker thread and the splash window
 * share unpackPercent and unpackError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

// Small bootstrap that lets the user run a single executable: it unpacks the real
// launcher next to itself on first start, then hands over to it.
internal static class Program
{
    /// <summary>
    /// This value names the runtime subfolder and is the text written into the ready marker.
    /// RemoveOtherRuntimes keeps only the folder with this name, so a changed value causes a fresh
    /// unpack and the older folder is deleted.
    /// </summary>
    private const string PayloadId = "1.1.0-612317403835";
    private const string AppExe = "L2 Solvitec Launcher.exe";
    private const string ReadyMarker = ".ready";

    /// <summary>
    /// The worker thread writes this, and the main thread reads it only after worker.Join, which
    /// orders the write before the read.
    /// </summary>
    private static Exception unpackError;
    /// <summary>
    /// The worker writes this and the splash timer polls it on the UI thread, so volatile keeps the
    /// timer from reading a cached value.
    /// </summary>
    private static volatile int unpackPercent;

    [STAThread]
    private static int Main(string[] args)
    {
        // This path is passed to the app through an environment variable, and its directory is
        // both the working directory and the base of the runtime folder.
        string exe = Assembly.GetExecutingAssembly().Location;
        string exeDir = Path.GetDirectoryName(exe);
        try
        {
            string runtime = EnsureRuntime(exeDir);
            Launch(exe, exeDir, runtime, args);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "The L2 Solvitec launcher could not start.\r\n\r\n" + ex.Message
                + "\r\n\r\nPut L2Solvitec.exe in a normal folder you can write to (for example D:\\L2 Solvitec) and try again.",
                "L2 Solvitec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns null unless both the marker and the app executable exist; EnsureRuntime treats null
    /// as "needs unpacking".
    /// </summary>
    private static string Ready(string folder)
    {
        if (!File.Exists(Path.Combine(folder, ReadyMarker))) return null;
        if (!File.Exists(Path.Combine(folder, AppExe))) return null;
        return folder;
    }

    private static string EnsureRuntime(string exeDir)
    {
        // For example, exeDir D:\Games gives D:\Games\.launcher\runtime\ followed by PayloadId.
        string runtimeParent = Path.Combine(Path.Combine(exeDir, ".launcher"), "runtime");
        string target = Path.Combine(runtimeParent, PayloadId);
        string ready = Ready(target);
        // This fast path skips the mutex when an earlier start already finished unpacking.
        if (ready != null) return ready;

        string chosen = target;
        // The write test runs on the runtime parent because Unpack creates both the ".part" folder
        // and the target there.
        if (!CanWrite(Path.GetDirectoryName(target)))
        {
            chosen = Path.Combine(Path.Combine(Path.GetTempPath(), "L2Solvitec-launcher"), PayloadId);
        }

        // The name is derived from the lowercased chosen path, so copies unpacking to the same
        // folder in one session wait on the same lock.
        string mutexName = "Local\\L2SolvitecLauncherUnpack-" + Math.Abs(chosen.ToLowerInvariant().GetHashCode());
        using (Mutex lockTarget = new Mutex(false, mutexName))
        {
            bool owned = false;
            // An abandoned mutex is still acquired by the wait, so it counts as owned; the stale
            // ".part" folder left by the dead holder is cleared by Unpack.
            try { owned = lockTarget.WaitOne(TimeSpan.FromSeconds(180)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("Another copy of the launcher is still unpacking itself.");
            try
            {
                // Checking again under the lock stops a second unpack when another copy finished
                // while this one waited.
                ready = Ready(chosen);
                if (ready != null) return ready;
                UnpackWithSplash(chosen);
                RemoveOtherRuntimes(Path.GetDirectoryName(chosen), PayloadId);
            }
            finally
            {
                // The timeout throw happens before this try, so ReleaseMutex is only called on a
                // mutex this thread owns.
                lockTarget.ReleaseMutex();
            }
        }
        return chosen;
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The process id in the name keeps concurrent copies from writing the same probe file.
            string probe = Path.Combine(folder, ".write-test-" + Process.GetCurrentProcess().Id);
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletion is best effort. Any folder that cannot be deleted, such as one still in use, is
    /// left, and stray ".part" folders of other ids are removed too.
    /// </summary>
    private static void RemoveOtherRuntimes(string parent, string keep)
    {
        try
        {
            foreach (string dir in Directory.GetDirectories(parent))
            {
                if (string.Equals(Path.GetFileName(dir), keep, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(dir, true); } catch { }
            }
        }
        catch { }
    }

    private static void UnpackWithSplash(string target)
    {
        Image background = null;
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("splash"))
            {
                // An image read from a stream needs that stream for as long as it is drawn, so a
                // copy that holds its own pixels is kept.
                if (s != null) using (Image image = Image.FromStream(s)) background = new Bitmap(image);
            }
        }
        catch { background = null; }

        Application.EnableVisualStyles();
        using (SplashForm form = new SplashForm(background))
        {
            // The worker catches everything so a failure reaches the caller through unpackError.
            // It closes the form with BeginInvoke because the form belongs to the UI thread, and
            // closing it ends Application.Run.
            Thread worker = new Thread(delegate ()
            {
                try { Unpack(target); }
                catch (Exception ex) { unpackError = ex; }
                try { form.BeginInvoke((MethodInvoker)form.Close); } catch { }
            });
            worker.IsBackground = true;
            // Starting the worker on Shown ensures the window handle exists before the worker
            // calls BeginInvoke.
            form.Shown += delegate { worker.Start(); };
            form.PercentSource = delegate { return unpackPercent; };
            Application.Run(form);
            worker.Join();
        }
        if (unpackError != null) throw new IOException("Unpacking failed: " + unpackError.Message, unpackError);
    }

    private static void Unpack(string target)
    {
        // A leftover staging folder from an interrupted run is deleted first.
        string temp = target + ".part";
        if (Directory.Exists(temp)) Directory.Delete(temp, true);
        Directory.CreateDirectory(temp);
        string tempFull = Path.GetFullPath(temp).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload"))
        {
            if (s == null) throw new InvalidOperationException("The launcher file is damaged (no payload). Download it again.");
            using (ZipArchive archive = new ZipArchive(s, ZipArchiveMode.Read))
            {
                long total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries) total += entry.Length;
                // Forcing total to 1 avoids dividing by zero when every entry is empty.
                if (total == 0) total = 1;
                long done = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string output = Path.GetFullPath(Path.Combine(temp, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Resolving the combined path and prefix-checking it against the staging
                    // folder rejects entries whose names climb out with "..\" or are rooted; the
                    // trailing separator on tempFull stops a sibling such as "x.part2" from
                    // matching.
                    if (!output.StartsWith(tempFull, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe path in the launcher package.");
                    // Directory entries have a name that ends in "/" and an empty Name.
                    if (entry.FullName.EndsWith("/") || entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(output);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    entry.ExtractToFile(output, true);
                    done += entry.Length;
                    // Progress is measured in uncompressed bytes; with 200 MB in total and 50 MB
                    // done, the value is 25.
                    unpackPercent = (int)(done * 100 / total);
                }
            }
        }
        if (!File.Exists(Path.Combine(temp, AppExe))) throw new InvalidDataException("The launcher package is incomplete.");
        // The marker is written last, inside the staging folder, so the folder that appears after
        // the move is already complete.
        File.WriteAllText(Path.Combine(temp, ReadyMarker), PayloadId);
        // A target folder that exists here failed the Ready check, so it is replaced.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(temp, target);
        unpackPercent = 100;
    }

    /// <summary>
    /// Backslashes are doubled only before a quote or before the closing quote. For example, "a b\"
    /// becomes "\"a b\\\\\"", an empty string becomes two quote marks, and a value without spaces,
    /// tabs or quotes is returned unchanged.
    /// </summary>
    private static string Quote(string value)
    {
        if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return value;
        StringBuilder b = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') { b.Append('\\', slashes * 2 + 1); b.Append('"'); }
            else { b.Append('\\', slashes); b.Append(ch); }
            slashes = 0;
        }
        b.Append('\\', slashes * 2);
        b.Append('"');
        return b.ToString();
    }

    private static void Launch(string exe, string dir, string runtime, string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(runtime, AppExe));
        StringBuilder sb = new StringBuilder();
        foreach (string arg in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(Quote(arg));
        }
        start.Arguments = sb.ToString();
        start.WorkingDirectory = dir;
        // Shell execute must be off for EnvironmentVariables to apply.
        start.UseShellExecute = false;
        start.EnvironmentVariables["PORTABLE_EXECUTABLE_FILE"] = exe;
        start.EnvironmentVariables["PORTABLE_EXECUTABLE_DIR"] = dir;
        start.EnvironmentVariables["PORTABLE_EXECUTABLE_APP_FILENAME"] = "L2 Solvitec Launcher";
        // The process is not waited on, so Main returns 0 right after the start.
        Process.Start(start);
    }
}

/// <summary>
/// The form polls PercentSource on its own timer, so the worker thread never touches controls.
/// </summary>
internal sealed class SplashForm : Form
{
    public Func<int> PercentSource;
    private int percent;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    public SplashForm(Image background)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 300);
        BackColor = Color.FromArgb(11, 15, 26);
        Text = "L2 Solvitec";
        DoubleBuffered = true;
        ShowInTaskbar = true;
        if (background != null) BackgroundImage = background;
        BackgroundImageLayout = ImageLayout.Stretch;
        timer.Interval = 100;
        timer.Tick += delegate
        {
            if (PercentSource != null) { percent = PercentSource(); Invalidate(); }
        };
        timer.Start();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The bar rectangle is in client coordinates sized for the 520 by 300 window.
        Rectangle bar = new Rectangle(60, 262, 400, 8);
        using (Brush back = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
        {
            e.Graphics.FillRectangle(back, bar);
        }
        using (Brush fill = new SolidBrush(Color.FromArgb(212, 175, 107)))
        {
            // At least 2% is drawn so the bar is visible at zero; percent 0 gives 400*2/100 = 8
            // pixels, and 50 gives 200.
            e.Graphics.FillRectangle(fill, new Rectangle(bar.X, bar.Y, bar.Width * Math.Max(2, percent) / 100, bar.Height));
        }
        using (Font text = new Font("Segoe UI", 9.0F))
        using (Brush brush = new SolidBrush(Color.FromArgb(237, 230, 217)))
        using (StringFormat format = new StringFormat())
        {
            format.Alignment = StringAlignment.Center;
            e.Graphics.DrawString("Preparing the launcher (first start only)... " + percent + "%", text, brush, new RectangleF(0, 276, 520, 20), format);
        }
    }
    protected override void Dispose(bool disposing)
    {
        // The timer is disposed with the form, which stops further ticks.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}
