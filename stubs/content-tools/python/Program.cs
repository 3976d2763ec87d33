// Stands in for the Windows python.exe that the game-content bundle carries: it hands its
// arguments on to this machine's python3, which inherits the standard streams and the working
// folder, and returns its exit code.
using System;
using System.Diagnostics;
using System.Linq;

internal static class PythonStandIn
{
    private static int Main(string[] args)
    {
        // Each argument is quoted, with backslashes and quotes escaped, so it arrives whole.
        string arguments = String.Join(" ", args.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        using (Process python = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false }))
        {
            python.WaitForExit();
            return python.ExitCode;
        }
    }
}
