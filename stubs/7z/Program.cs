// Stand-in for 7-Zip's 7z.exe: runs Debian's 7zz with the same arguments and passes back its
// standard output (as bytes), standard error and exit code. A Windows release ships 7-Zip's own 7z.exe.
using System;
using System.Diagnostics;
using System.Linq;

static class Program {
    static int Main(string[] args) {
        var psi = new ProcessStartInfo("7zz", string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi)) {
            var errors = p.StandardError.ReadToEndAsync();
            using (var output = Console.OpenStandardOutput()) p.StandardOutput.BaseStream.CopyTo(output);
            p.WaitForExit();
            Console.Error.Write(errors.Result);
            return p.ExitCode;
        }
    }
}
