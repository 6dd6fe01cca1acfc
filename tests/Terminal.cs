using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace WMDCFixer.Tests
{
    /// <summary>
    /// Runs a command as a user does, in a pseudo-terminal made by util-linux script, because the
    /// program reads single keys with Console.ReadKey. Each instance has its own folder, which is
    /// the working directory and holds the registry that Mono uses (MONO_REGISTRY_PATH).
    /// </summary>
    sealed class Terminal : IDisposable
    {
        public static readonly string Root = FindRoot(AppContext.BaseDirectory);
        public static readonly string Exe = Path.Combine(Root, "src", "bin", "Debug", "net48", "WMDCFixer.exe");

        public readonly string Folder = Directory.CreateTempSubdirectory("wmdcfixer-").FullName;

        public string Registry => Path.Combine(Folder, "registry");

        /// <summary>
        /// Starts the command, writes the keys at once and closes its input, then returns the exit
        /// code and the screen with the terminal's escape sequences taken out.
        /// </summary>
        public (int Code, string Screen) Run(string command, string keys)
        {
            var psi = new ProcessStartInfo("script", new[] { "-qfec", command, "/dev/null" })
            {
                WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            psi.Environment["MONO_REGISTRY_PATH"] = Registry;
            using var p = Process.Start(psi)!;
            p.StandardInput.Write(keys);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000))
            {
                p.Kill(true);
                throw new TimeoutException("no exit after keys '" + keys + "':\n" + Clean(output.Result));
            }
            return (p.ExitCode, Clean(output.Result));
        }

        /// <summary>Runs the built exe under mono.</summary>
        public (int Code, string Screen) RunExe(string keys) => Run("mono " + Exe, keys);

        /// <summary>Starts the program with the README's command, on a PC with WMDC installed.</summary>
        public (int Code, string Screen) RunStart(string keys) => Run(Path.Combine(Root, "stubs", "start"), keys);

        public string InstallFolder => Path.Combine(Folder, @"C:\Windows\WindowsMobile");

        static string Clean(string screen) => Regex.Replace(screen, @"\x1b(\[[0-9;?]*[A-Za-z]|\][^\x07]*\x07|[=>])|\r", "");

        static string FindRoot(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "src", "WMDCFixer.csproj"))) dir = Path.GetDirectoryName(dir)!;
            return dir;
        }

        public void Dispose() => Directory.Delete(Folder, true);
    }
}
