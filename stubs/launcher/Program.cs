// Stand-in for L2 Solvitec Launcher.exe, the launcher program that L2Solvitec.exe carries as its
// payload and hands over to; that program can't be had here. It only prints what it was handed:
// each argument bracketed on its own line, its working folder, then the PORTABLE_EXECUTABLE_* values.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        foreach (string arg in args) Console.WriteLine("[" + arg + "]");
        Console.WriteLine(Directory.GetCurrentDirectory());
        Console.WriteLine(Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_FILE"));
        Console.WriteLine(Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_DIR"));
        Console.WriteLine(Environment.GetEnvironmentVariable("PORTABLE_EXECUTABLE_APP_FILENAME"));
    }
}
