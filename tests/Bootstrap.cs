using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs a copy of the built L2Solvitec.exe in a fresh folder with mono, as users start it, and reads
// what it and the stand-in launcher print.
internal sealed class Bootstrap
{
    public static readonly Type Program = Type.GetType("Program, L2Solvitec", true);
    public const string Id = "1.1.0-612317403835";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "l2s-" + Guid.NewGuid().ToString("N"));
    public string Exe { get { return Path.Combine(Dir, "L2Solvitec.exe"); } }
    public string Runtime { get { return Path.Combine(Dir, ".launcher", "runtime", Id); } }
    public int ExitCode;
    public string[] Lines;

    public Bootstrap()
    {
        Directory.CreateDirectory(Dir);
        File.Copy(Program.Assembly.Location, Exe);
    }

    // While the bootstrap runs, whileRunning is called every 200 ms; after 60 s it is killed.
    public void Start(string arguments, string tmpDir = null, Action whileRunning = null)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments);
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.WorkingDirectory = Path.GetTempPath();
        if (tmpDir != null) start.EnvironmentVariables["TMPDIR"] = tmpDir;
        using (Process p = Process.Start(start))
        {
            string output = null;
            Thread reader = new Thread(delegate () { output = p.StandardOutput.ReadToEnd(); });
            reader.Start();
            for (int waited = 0; !p.WaitForExit(200); waited += 200)
            {
                if (waited > 60000) { p.Kill(); Assert.Fail("L2Solvitec.exe did not end."); }
                if (whileRunning != null) whileRunning();
            }
            reader.Join();
            ExitCode = p.ExitCode;
            Lines = output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public bool Launched { get { return Array.IndexOf(Lines, "L2 Solvitec Launcher") >= 0; } }
}
