// Stand-in for Windows' "cmd.exe /c" with the two commands that WMDCFixer gives it, for Mono off
// Windows, which runs this exe when it is first on PATH:
//   sc config NAME start= delayed-auto | obj= ACCOUNT
//   sc failure NAME reset= SECONDS actions= TYPE/DELAY/...
//   shutdown /r /t N /c "MESSAGE", which restarts nothing and only says what it would do.
// Like the Windows service control manager, sc keeps a service's settings in its registry key,
// HKLM\SYSTEM\CurrentControlSet\Services\NAME (Mono's registry store here), and a service is
// installed when that key has an ImagePath.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Cmd
{
    static class Program
    {
        static int Main(string[] args)
        {
            // args[0] is "/c"; the command and its arguments follow.
            var command = args.Skip(1).ToArray();
            switch (command.FirstOrDefault()?.ToLowerInvariant())
            {
                case "sc": return Sc(command);
                case "shutdown": return Shutdown(command);
                default:
                    Console.WriteLine("'" + command.FirstOrDefault() + "' is not recognized as an internal or external command, operable program or batch file.");
                    return 1;
            }
        }

        /// <summary>
        /// sc config and sc failure. Their options come as "name=" followed by the value, as one
        /// more argument, which is why sc wants the space after every "=".
        /// </summary>
        static int Sc(string[] command)
        {
            string verb = command[1], name = command[2];
            string api = verb == "config" ? "ChangeServiceConfig" : "ChangeServiceConfig2";
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true))
            {
                if (key == null || key.GetValue("ImagePath") == null)
                {
                    Console.WriteLine("[SC] OpenService FAILED 1060:");
                    Console.WriteLine();
                    Console.WriteLine("The specified service does not exist as an installed service.");
                    return 1060;
                }
                var options = new Dictionary<string, string>();
                for (int i = 3; i + 1 < command.Length; i += 2) options[command[i]] = command[i + 1];
                string value;
                if (verb == "config" && options.TryGetValue("start=", out value) && value == "delayed-auto")
                {
                    // Delayed start is Start = 2 (automatic) plus DelayedAutostart = 1.
                    key.SetValue("Start", 2, RegistryValueKind.DWord);
                    key.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
                }
                else if (verb == "config" && options.TryGetValue("obj=", out value))
                    key.SetValue("ObjectName", value, RegistryValueKind.String);
                else if (verb == "failure" && options.ContainsKey("reset=") && options.ContainsKey("actions="))
                    key.SetValue("FailureActions", FailureActions(int.Parse(options["reset="]), options["actions="]), RegistryValueKind.Binary);
                else
                    return InvalidParameter(api);
            }
            Console.WriteLine("[SC] " + api + " SUCCESS");
            return 0;
        }

        /// <summary>
        /// The FailureActions blob as Windows keeps it: a 20-byte header with the reset period in
        /// seconds in bytes 0-3 and the number of actions in bytes 12-15 (the reboot message,
        /// command and actions pointers, which mean nothing in the registry, stay 0), then 8 bytes
        /// an action, its type (restart = 1, none = 0) then its delay in ms.
        /// </summary>
        static byte[] FailureActions(int resetSeconds, string actions)
        {
            var parts = actions.Split('/');
            var blob = new byte[20 + 8 * (parts.Length / 2)];
            BitConverter.GetBytes(resetSeconds).CopyTo(blob, 0);
            BitConverter.GetBytes(parts.Length / 2).CopyTo(blob, 12);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                BitConverter.GetBytes(parts[i] == "restart" ? 1 : 0).CopyTo(blob, 20 + 4 * i);
                BitConverter.GetBytes(int.Parse(parts[i + 1])).CopyTo(blob, 24 + 4 * i);
            }
            return blob;
        }

        static int InvalidParameter(string api)
        {
            Console.WriteLine("[SC] " + api + " FAILED 87:");
            Console.WriteLine();
            Console.WriteLine("The parameter is incorrect.");
            return 87;
        }

        /// <summary>
        /// shutdown /r /t N /c "MESSAGE": this machine is never restarted, nor is its own shutdown
        /// called; the restart that Windows would make is only told.
        /// </summary>
        static int Shutdown(string[] command)
        {
            int t = Array.IndexOf(command, "/t"), c = Array.IndexOf(command, "/c");
            Console.WriteLine("The computer would restart in " + command[t + 1] + " seconds: " + command[c + 1]);
            return 0;
        }
    }
}
