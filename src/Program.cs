/*
 * Runs an administrator-only console menu that configures the RapiMgr and WcesComm Windows
 * services, a few HKEY_LOCAL_MACHINE values and two batch files in the WMDC folder. Main redraws a
 * bilingual menu in a loop, and each choice calls one workflow: apply, remove, status, service
 * configuration or guide. The workflows are built from small helpers that edit the registry, write
 * or delete files, control services through ServiceController, and run sc through cmd.exe. Most
 * helpers catch their own exceptions and print a colored [OK], [..] or [!!] line, so a failed step
 * is reported and the workflow carries on. The static _ko flag sets the language of every message
 * through L, and only the menu changes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace WMDCFixer
{
    /// <summary>
    /// All state is static: the language flag and the fixed service names, folder and batch texts
    /// are shared by every menu action and helper.
    /// </summary>
    class Program
    {
        const string Version = "1.3.0";
        /// <summary>
        /// Receives the batch files and forms the paths stored in the AutoStart registry values;
        /// the batch texts below spell out the wmdc.exe path separately, so changing this folder
        /// does not change them.
        /// </summary>
        static readonly string InstallFolder = @"C:\Windows\WindowsMobile";
        /// <summary>
        /// True means Korean. It starts as Korean, and the L key in Main flips it; because Main
        /// redraws the menu on every pass, the new language appears at once.
        /// </summary>
        static bool _ko = true;
        /// <summary>
        /// Returns the Korean text when _ko is set, else the English one; both arguments are built
        /// before the call, so concatenations inside them run either way.
        /// </summary>
        static string L(string ko, string en) { return _ko ? ko : en; }

        /// <summary>
        /// Every loop over this array handles RapiMgr before WcesComm, so output always lists them
        /// in that order.
        /// </summary>
        static readonly string[] ServiceNames = { "RapiMgr", "WcesComm" };

        /// <summary>
        /// Text of WmdcCloseOpen.bat, which the AutoStartOnDisconnect value points to: it asks
        /// wmdc.exe to quit, waits 4 seconds, then starts it again without /show. Lines end in
        /// CRLF.
        /// </summary>
        static readonly string WmdcCloseOpenBat =
            "@Echo off\r\n" +
            "\r\n" +
            "REM Quits wmdc.exe process and the WMDC program screen\r\n" +
            "REM and restarts wmdc.exe process in Task Manager for future syncing\r\n" +
            "\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe /quit\r\n" +
            "Timeout /t 4\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe\r\n" +
            "Exit\r\n";

        /// <summary>
        /// Text of WmdcOpen.bat, which the AutoStartOnConnect value points to; it starts wmdc.exe
        /// with /show.
        /// </summary>
        static readonly string WmdcOpenBat =
            "@Echo off\r\n" +
            "REM Starts wmdc.exe and shows the WMDC program screen\r\n" +
            "\r\n" +
            "Start C:\\Windows\\WindowsMobile\\wmdc.exe /show\r\n" +
            "Exit\r\n";

        /// <summary>
        /// Refuses to run without the Administrator role, since the actions write under
        /// HKEY_LOCAL_MACHINE and reconfigure services; otherwise it loops on the menu until 0 is
        /// pressed.
        /// </summary>
        static void Main(string[] args)
        {
            // UTF-8 output so the Korean strings print as text.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.Title = "WMDC Fix v" + Version + " - Sydetra, Inc.";

            // Checked once, before the menu; without the role the program waits for one key and
            // exits.
            if (!IsAdministrator())
            {
                Print(L("이 프로그램은 관리자 권한으로 실행해야 합니다.",
                        "This program requires administrator privileges."), ConsoleColor.Red);
                Print(L("우클릭 > '관리자 권한으로 실행'을 선택하세요.",
                        "Right-click > 'Run as administrator'."), ConsoleColor.Red);
                Console.WriteLine();
                Console.Write(L("아무 키나 누르세요...", "Press any key..."));
                Console.ReadKey(true);
                return;
            }

            // Each pass clears the screen and reads the patch status from the registry again, so
            // the header reflects whatever the previous action changed.
            while (true)
            {
                Console.Clear();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("  WMDC Fix for Windows 10 v" + Version + " / Sydetra, Inc.");
                Console.WriteLine("  =================================================");
                Console.ResetColor();
                Print(L("  관리자 권한 OK", "  Administrator OK"), ConsoleColor.Green);

                if (IsPatchApplied())
                    Print(L("  패치 상태: 적용됨", "  Patch Status: Applied"), ConsoleColor.Green);
                else
                    Print(L("  패치 상태: 미적용", "  Patch Status: Not Applied"), ConsoleColor.DarkYellow);

                Console.WriteLine();
                Console.WriteLine(L("  [1] 사용 안내", "  [1] Usage Guide"));
                Console.WriteLine(L("  [2] WMDC 패치 적용", "  [2] Apply WMDC Fix"));
                Console.WriteLine(L("  [3] WMDC 패치 제거", "  [3] Remove WMDC Fix"));
                Console.WriteLine(L("  [4] 현재 상태 확인", "  [4] Check Status"));
                Console.WriteLine(L("  [5] 서비스 속성 설정 (LocalSystem/중지/재시작)", "  [5] Configure Services (LocalSystem/Stop/Restart)"));
                Console.WriteLine(L("  [L] 한국어/English", "  [L] English/한국어"));
                Console.WriteLine(L("  [0] 종료", "  [0] Exit"));
                Console.WriteLine();
                Console.Write(L("  선택: ", "  Select: "));

                // ReadKey(true) does not echo the key; the top-row digit and the numeric keypad
                // digit select the same item.
                var key = Console.ReadKey(true).Key;
                Console.WriteLine();
                Console.WriteLine();

                switch (key)
                {
                    case ConsoleKey.D1: case ConsoleKey.NumPad1: ShowGuide(); break;
                    case ConsoleKey.D2: case ConsoleKey.NumPad2: ApplyFixes(); break;
                    case ConsoleKey.D3: case ConsoleKey.NumPad3: RevertFixes(); break;
                    case ConsoleKey.D4: case ConsoleKey.NumPad4: ShowStatus(); break;
                    case ConsoleKey.D5: case ConsoleKey.NumPad5: ConfigureServices(); break;
                    // continue skips the pause below, so a language switch or an unlisted key
                    // redraws the menu at once.
                    case ConsoleKey.L: _ko = !_ko; continue;
                    case ConsoleKey.D0: case ConsoleKey.NumPad0: return;
                    default: continue;
                }

                // Reached only after a real action, so its output stays on screen until a key is
                // pressed.
                Console.WriteLine();
                Console.Write(L("  아무 키나 누르면 메뉴로 돌아갑니다...", "  Press any key to return..."));
                Console.ReadKey(true);
            }
        }

        // ===== 적용 =====
        static void ApplyFixes()
        {
            // Services are stopped first and started again only at the end, after all registry, sc
            // and file changes, so they come back up with the new settings.
            Print(L("  >> 패치 적용 시작", "  >> Applying fix"), ConsoleColor.Cyan);
            Console.WriteLine();

            // 1. 서비스 중지
            Print(L("  [서비스 중지]", "  [Stopping Services]"), ConsoleColor.White);
            // StopService skips a service that is already stopped and otherwise waits up to 15
            // seconds for it.
            foreach (var svc in ServiceNames) StopService(svc);

            Console.WriteLine();
            Print(L("  [SvcHostSplitDisable 레지스트리]", "  [SvcHostSplitDisable Registry]"), ConsoleColor.White);
            // DWORD 1 on both service keys; IsPatchApplied requires exactly 1 on both.
            SetReg(@"SYSTEM\CurrentControlSet\Services\RapiMgr", "SvcHostSplitDisable", 1, RegistryValueKind.DWord);
            SetReg(@"SYSTEM\CurrentControlSet\Services\WcesComm", "SvcHostSplitDisable", 1, RegistryValueKind.DWord);

            Console.WriteLine();
            Print(L("  [서비스 시작유형 -> 자동(지연)]", "  [Service Startup -> Auto (Delayed)]"), ConsoleColor.White);
            // Runs "sc config <name> start= delayed-auto"; ChkService later reads this back as
            // Start 2 with DelayedAutostart 1.
            foreach (var svc in ServiceNames) SetServiceStartType(svc);

            Console.WriteLine();
            Print(L("  [서비스 로그온 -> LocalSystem]", "  [Service Logon -> LocalSystem]"), ConsoleColor.White);
            // Passing exactly "LocalSystem" selects the unquoted obj= form in SetServiceLogon, and
            // IsPatchApplied compares ObjectName with this same string.
            foreach (var svc in ServiceNames) SetServiceLogon(svc, "LocalSystem");

            Console.WriteLine();
            Print(L("  [서비스 복구 옵션 설정]", "  [Service Recovery Options]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) SetServiceRecovery(svc);

            Console.WriteLine();
            Print(L("  [AutoStart 레지스트리]", "  [AutoStart Registry]"), ConsoleColor.White);
            // Each value holds the full batch path, e.g. C:\Windows\WindowsMobile\WmdcOpen.bat;
            // SetReg creates the key if it is missing.
            SetReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnConnect",
                   "WmdcOpen", Path.Combine(InstallFolder, "WmdcOpen.bat"), RegistryValueKind.String);
            SetReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnDisconnect",
                   "WmdcCloseOpen", Path.Combine(InstallFolder, "WmdcCloseOpen.bat"), RegistryValueKind.String);

            Console.WriteLine();
            Print(L("  [배치파일 생성]", "  [Batch Files]"), ConsoleColor.White);
            // Only the file writes depend on the folder existing; the AutoStart values above are
            // written either way.
            if (Directory.Exists(InstallFolder))
            {
                WriteFile(Path.Combine(InstallFolder, "WmdcCloseOpen.bat"), WmdcCloseOpenBat);
                WriteFile(Path.Combine(InstallFolder, "WmdcOpen.bat"), WmdcOpenBat);
            }
            else
            {
                Print(L("  [--] 폴더 없음: " + InstallFolder + " (WMDC 미설치?)",
                        "  [--] Folder not found: " + InstallFolder + " (WMDC not installed?)"),
                        ConsoleColor.DarkYellow);
            }

            Console.WriteLine();
            Print(L("  [서비스 시작]", "  [Starting Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) StartService(svc);

            Console.WriteLine();
            Print(L("  패치 적용 완료!", "  Fix applied!"), ConsoleColor.Green);
            Console.WriteLine();
            Print(L("  * 변경사항을 완전히 적용하려면 PC를 재부팅하세요.",
                    "  * Please reboot your PC to fully apply changes."), ConsoleColor.Yellow);
            Console.WriteLine();
            Console.Write(L("  지금 재부팅하시겠습니까? (Y/N): ", "  Reboot now? (Y/N): "));
            // Only Y schedules a reboot; in both cases control returns to Main, which then shows
            // its own "press any key" prompt.
            if (Console.ReadKey(true).Key == ConsoleKey.Y)
            {
                Console.WriteLine();
                Print(L("  10초 후 재부팅합니다...", "  Rebooting in 10 seconds..."), ConsoleColor.Yellow);
                // shutdown /r /t 10 restarts the PC after 10 seconds with the quoted comment; the
                // result of RunCmd is not checked.
                RunCmd("shutdown /r /t 10 /c \"WMDC Fix - Reboot\"");
                return;
            }
            Console.WriteLine();
        }

        // ===== 제거 =====
        static void RevertFixes()
        {
            // Any key other than Y cancels before anything is changed.
            Console.Write(L("  정말 제거하시겠습니까? (Y/N): ", "  Are you sure? (Y/N): "));
            if (Console.ReadKey(true).Key != ConsoleKey.Y) { Console.WriteLine(); Print(L("  취소됨", "  Cancelled"), ConsoleColor.Gray); return; }
            Console.WriteLine();
            Console.WriteLine();
            Print(L("  >> 패치 제거 시작", "  >> Removing fix"), ConsoleColor.Cyan);
            Console.WriteLine();

            // 1. 서비스 중지
            Print(L("  [서비스 중지]", "  [Stopping Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) StopService(svc);

            Console.WriteLine();
            Print(L("  [레지스트리 제거]", "  [Removing Registry]"), ConsoleColor.White);
            // Deletes only the values this tool writes and leaves the keys in place; an absent
            // value prints an N/A line, so removing from an unpatched system changes nothing.
            DelReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnConnect", "WmdcOpen");
            DelReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnDisconnect", "WmdcCloseOpen");
            DelReg(@"SYSTEM\CurrentControlSet\Services\RapiMgr", "SvcHostSplitDisable");
            DelReg(@"SYSTEM\CurrentControlSet\Services\WcesComm", "SvcHostSplitDisable");

            Console.WriteLine();
            Print(L("  [서비스 로그온 -> LocalService 복원]", "  [Service Logon -> LocalService restore]"), ConsoleColor.White);
            // Logon goes back to NT AUTHORITY\LocalService, which SetServiceLogon passes in
            // quotes; start type and failure actions are left as they are.
            foreach (var svc in ServiceNames) SetServiceLogon(svc, @"NT AUTHORITY\LocalService");

            Console.WriteLine();
            Print(L("  [배치파일 제거]", "  [Removing Batch Files]"), ConsoleColor.White);
            // DelFile deletes each batch file only if it exists.
            DelFile(Path.Combine(InstallFolder, "WmdcCloseOpen.bat"));
            DelFile(Path.Combine(InstallFolder, "WmdcOpen.bat"));

            Console.WriteLine();
            Print(L("  [서비스 시작]", "  [Starting Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) StartService(svc);

            Console.WriteLine();
            Print(L("  패치 제거 완료!", "  Fix removed!"), ConsoleColor.Green);
            Print(L("  * 완전한 복원을 위해 PC를 재부팅하세요.",
                    "  * Please reboot your PC for full restoration."), ConsoleColor.Yellow);
        }

        // ===== 상태 =====
        static void ShowStatus()
        {
            // Read-only: prints the registry values, batch files, services and the wmdc process
            // without changing anything.
            Print(L("  >> 현재 상태", "  >> Current status"), ConsoleColor.Cyan);
            Console.WriteLine();

            Print(L("  [레지스트리]", "  [Registry]"), ConsoleColor.White);
            ChkReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnConnect", "WmdcOpen");
            ChkReg(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnDisconnect", "WmdcCloseOpen");
            ChkReg(@"SYSTEM\CurrentControlSet\Services\RapiMgr", "SvcHostSplitDisable");
            ChkReg(@"SYSTEM\CurrentControlSet\Services\WcesComm", "SvcHostSplitDisable");

            Console.WriteLine();
            Print(L("  [배치파일]", "  [Batch Files]"), ConsoleColor.White);
            ChkFile(Path.Combine(InstallFolder, "WmdcCloseOpen.bat"));
            ChkFile(Path.Combine(InstallFolder, "WmdcOpen.bat"));

            Console.WriteLine();
            Print(L("  [서비스]", "  [Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) ChkService(svc);

            Console.WriteLine();
            Print(L("  [프로세스]", "  [Process]"), ConsoleColor.White);
            // The process name is given without .exe; every matching PID is listed,
            // comma-separated.
            var p = Process.GetProcessesByName("wmdc");
            if (p.Length > 0)
                Print("    wmdc.exe " + L("실행중", "running") + " (PID: " + string.Join(", ", p.Select(x => x.Id)) + ")", ConsoleColor.Green);
            else
                Print("    wmdc.exe " + L("미실행", "not running"), ConsoleColor.DarkYellow);
        }

        // ===== 서비스 속성 설정 =====
        static void ConfigureServices()
        {
            // Repeats the service steps of ApplyFixes without touching the SetReg values or the
            // batch files, which lets service settings be set again after Windows resets them, as
            // the guide text describes.
            Print(L("  >> 서비스 속성 설정 (LocalSystem 변경 / 중지 / 재시작)",
                    "  >> Configure Services (LocalSystem / Stop / Restart)"), ConsoleColor.Cyan);
            Console.WriteLine();

            // 1. 서비스 중지
            Print(L("  [서비스 중지]", "  [Stopping Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) StopService(svc);

            Console.WriteLine();
            Print(L("  [서비스 시작유형 -> 자동(지연)]", "  [Service Startup -> Auto (Delayed)]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) SetServiceStartType(svc);

            Console.WriteLine();
            Print(L("  [서비스 로그온 -> LocalSystem]", "  [Service Logon -> LocalSystem]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) SetServiceLogon(svc, "LocalSystem");

            Console.WriteLine();
            Print(L("  [서비스 복구 옵션 설정]", "  [Service Recovery Options]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) SetServiceRecovery(svc);

            Console.WriteLine();
            Print(L("  [서비스 시작]", "  [Starting Services]"), ConsoleColor.White);
            foreach (var svc in ServiceNames) StartService(svc);

            Console.WriteLine();
            Print(L("  서비스 속성 설정 완료!", "  Service configuration complete!"), ConsoleColor.Green);
        }

        // ===== 안내 =====
        static void ShowGuide()
        {
            // Static text only; nothing is checked or changed.
            Print(L("  >> 사용 안내", "  >> Usage Guide"), ConsoleColor.Cyan);
            Console.WriteLine();
            Print(L("  [사전 준비]", "  [Prerequisites]"), ConsoleColor.White);
            Print(L("  1. WMDC 드라이버 선설치 필요.", "  1. WMDC driver must be pre-installed."), ConsoleColor.Yellow);
            Console.WriteLine();
            Print(L("  [주의사항]", "  [Notice]"), ConsoleColor.White);
            Print(L("  2. 윈도우 업데이트 혹은 재설치 시 서비스 속성이 초기화될 수 있습니다.", "  2. Windows update or reinstall may reset service properties."), ConsoleColor.Yellow);
            Print(L("     ATS 기기와 연결이 안될 때 서비스 속성을 다시 설정해주세요.", "     Reconfigure service properties when ATS device connection fails."), ConsoleColor.Yellow);
            Print(L("     (메뉴 [5] 서비스 속성 설정 사용)", "     (Use menu [5] Configure Services)"), ConsoleColor.Yellow);
            Console.WriteLine();
            Print(L("  [ATS 연결 방법]", "  [ATS Connection Steps]"), ConsoleColor.White);
            Print(L("  3. ATS 기기와 USB 케이블 연결 후 WMDC 실행하세요.", "  3. Connect ATS device via USB cable, then run WMDC."), ConsoleColor.Yellow);
            Console.WriteLine();
            Print(L("  4. WMDC '연결됨' 표시로 연결 확인.", "  4. Verify connection with WMDC 'Connected' status."), ConsoleColor.Yellow);
            Print(L("  4-1. '연결 안됨' 표시 시 ATS 재부팅 후 재시도.", "  4-1. If 'Not connected', reboot ATS and retry."), ConsoleColor.Yellow);
        }

        // ===== 헬퍼 =====
        static bool IsPatchApplied()
        {
            // Returns true only when SvcHostSplitDisable is 1 on both services, both log on as
            // LocalSystem, and both AutoStart values exist. Start type and recovery options are
            // not checked. Any exception, such as a value of another type failing the int cast,
            // gives false.
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\RapiMgr"))
                using (var key2 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\WcesComm"))
                {
                    // A missing service key gives null through ?. and makes the check below return
                    // false.
                    var v1 = key?.GetValue("SvcHostSplitDisable");
                    var v2 = key2?.GetValue("SvcHostSplitDisable");
                    if (v1 == null || (int)v1 != 1 || v2 == null || (int)v2 != 1) return false;
                    // A missing ObjectName becomes "" and fails the exact, case-sensitive
                    // comparison, so "localsystem" also counts as not applied.
                    var o1 = (key?.GetValue("ObjectName") ?? "").ToString();
                    var o2 = (key2?.GetValue("ObjectName") ?? "").ToString();
                    if (o1 != "LocalSystem" || o2 != "LocalSystem") return false;
                }
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnConnect"))
                using (var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows CE Services\AutoStartOnDisconnect"))
                {
                    // Only the presence of the values is checked, not the paths they hold.
                    if (key == null || key.GetValue("WmdcOpen") == null) return false;
                    if (key2 == null || key2.GetValue("WmdcCloseOpen") == null) return false;
                }
                return true;
            }
            catch { return false; }
        }

        static void StopService(string name)
        {
            try
            {
                // A missing service, a refused stop or a timeout throws; the catch prints the
                // message as [!!] and the caller moves on to the next service.
                using (var sc = new ServiceController(name))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        Print("  [..] " + name + ": " + L("이미 중지됨", "already stopped"), ConsoleColor.Gray);
                        return;
                    }
                    sc.Stop();
                    // Throws System.ServiceProcess.TimeoutException if the service is not Stopped
                    // within 15 seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    Print("  [OK] " + name + ": " + L("중지됨", "stopped"), ConsoleColor.Green);
                }
            }
            catch (Exception ex)
            {
                Print("  [!!] " + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void StartService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Only Running counts as already done; any other state leads to a Start call
                    // and a wait of up to 15 seconds.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Print("  [..] " + name + ": " + L("이미 실행중", "already running"), ConsoleColor.Gray);
                        return;
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                    Print("  [OK] " + name + ": " + L("시작됨", "started"), ConsoleColor.Green);
                }
            }
            catch (Exception ex)
            {
                Print("  [!!] " + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void SetServiceStartType(string name)
        {
            // Success comes from sc's exit code through RunCmd; on failure the combined sc output
            // is printed.
            var r = RunCmd("sc config " + name + " start= delayed-auto");
            if (r.Item1)
                Print("  [OK] " + name + ": " + L("자동(지연) 설정됨", "delayed-auto set"), ConsoleColor.Green);
            else
                Print("  [!!] " + name + ": " + r.Item2, ConsoleColor.Red);
        }

        static void SetServiceLogon(string name, string account)
        {
            // LocalSystem is passed bare; any other account is quoted so a name with a space, such
            // as NT AUTHORITY\LocalService, reaches sc as one argument.
            string args = account == "LocalSystem"
                ? "config " + name + " obj= LocalSystem"
                : "config " + name + " obj= \"" + account + "\"";
            var r = RunCmd("sc " + args);
            if (r.Item1)
                Print("  [OK] " + name + " " + L("로그온", "logon") + " -> " + account, ConsoleColor.Green);
            else
                Print("  [!!] " + name + ": " + r.Item2, ConsoleColor.Red);
        }

        static void SetServiceRecovery(string name)
        {
            // reset= 86400 clears the failure count after one day (seconds); the three actions
            // restart the service after 60000 ms, one minute, on the first, second and later
            // failures.
            var r = RunCmd("sc failure " + name + " reset= 86400 actions= restart/60000/restart/60000/restart/60000");
            if (r.Item1)
                Print("  [OK] " + name + ": " + L("실패 시 재시작 설정됨", "restart on failure set"), ConsoleColor.Green);
            else
                Print("  [!!] " + name + ": " + r.Item2, ConsoleColor.Red);
        }

        /// <summary>
        /// Combines the live status from ServiceController with Start, DelayedAutostart, ObjectName
        /// and FailureActions from the service's registry key into one line.
        /// </summary>
        static void ChkService(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // Running and Stopped are translated; any other state prints as its enum name,
                    // e.g. StartPending.
                    string st = sc.Status == ServiceControllerStatus.Running ? L("실행중", "Running") :
                               (sc.Status == ServiceControllerStatus.Stopped ? L("중지됨", "Stopped") : sc.Status.ToString());
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
                    {
                        string logon = key?.GetValue("ObjectName")?.ToString() ?? "?";
                        object startValue = key?.GetValue("Start");
                        object delayedAutostart = key?.GetValue("DelayedAutostart");
                        // -1 marks a missing Start value and falls to the default branch, which
                        // then prints "?"; an unlisted value such as 1 prints as the number.
                        int start = startValue != null ? (int)startValue : -1;
                        string startStr;
                        switch (start) { case 2: startStr = L("자동", "Auto"); break; case 3: startStr = L("수동", "Manual"); break; case 4: startStr = L("사용안함", "Disabled"); break; default: startStr = startValue?.ToString() ?? "?"; break; }
                        // Start 2 with DelayedAutostart 1 is shown as delayed auto, matching what
                        // SetServiceStartType requests.
                        if (start == 2 && delayedAutostart != null && (int)delayedAutostart == 1)
                            startStr = L("자동(지연)", "Auto(Delayed)");

                        var failureActions = key?.GetValue("FailureActions") as byte[];
                        bool hasRestart = false;
                        // 28 bytes is the 20-byte header plus one 8-byte entry; a shorter or
                        // missing value leaves Recovery as not set.
                        if (failureActions != null && failureActions.Length >= 28)
                        {
                            // The action count is taken from byte 12. Action entries start at byte
                            // 20, each 8 bytes long with the action type in its first 4 bytes. The
                            // loop also stops at the end of the buffer, so a count larger than the
                            // data cannot read past it. Type 1 is a restart action.
                            int numActions = BitConverter.ToInt32(failureActions, 12);
                            int offset = 20;
                            // Example: a count of 3 in a 44-byte value reads entries at 20, 28 and
                            // 36; a fourth at 44 would need 52 bytes, so the loop stops at the
                            // data's end.
                            for (int i = 0; i < numActions && offset + 8 <= failureActions.Length; i++)
                            {
                                int actionType = BitConverter.ToInt32(failureActions, offset);
                                if (actionType == 1) { hasRestart = true; break; }
                                offset += 8;
                            }
                        }

                        // Green only while running; Disabled (Start 4) turns the line red whatever
                        // the status.
                        var clr = sc.Status == ServiceControllerStatus.Running ? ConsoleColor.Green : ConsoleColor.DarkYellow;
                        if (start == 4) clr = ConsoleColor.Red;
                        Print("    " + name + ": " + st + " | " + L("시작유형", "Startup") + ": " + startStr + " | " + L("로그온", "Logon") + ": " + logon + " | " + L("복구", "Recovery") + ": " + (hasRestart ? L("재시작", "Restart") : L("미설정", "not set")), clr);
                    }
                }
            }
            catch (Exception ex)
            {
                Print("    " + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void SetReg(string subKey, string name, object value, RegistryValueKind kind)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it and any missing parents;
                // an existing value is overwritten.
                using (var key = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    key.SetValue(name, value, kind);
                    // The value prints through its ToString, e.g. 1 or the batch path.
                    Print(string.Format("  [OK] {0}\\{1} = {2}", ShortKey(subKey), name, value), ConsoleColor.Green);
                }
            }
            catch (Exception ex)
            {
                Print("  [!!] " + ShortKey(subKey) + "\\" + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void DelReg(string subKey, string name)
        {
            try
            {
                // Opened writable; a missing key gives null, which ?. turns into the N/A branch.
                using (var key = Registry.LocalMachine.OpenSubKey(subKey, true))
                {
                    if (key?.GetValue(name) != null)
                    {
                        key.DeleteValue(name);
                        Print("  [OK] " + L("삭제", "DEL") + ": " + ShortKey(subKey) + "\\" + name, ConsoleColor.Green);
                    }
                    else Print("  [..] " + L("없음", "N/A") + ": " + ShortKey(subKey) + "\\" + name, ConsoleColor.Gray);
                }
            }
            catch (Exception ex)
            {
                Print("  [!!] " + ShortKey(subKey) + "\\" + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void ChkReg(string subKey, string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    var val = key?.GetValue(name);
                    // Any value type prints through ToString; a missing key or value reads as not
                    // set.
                    if (val != null) Print(string.Format("    {0}\\{1} = {2}", ShortKey(subKey), name, val), ConsoleColor.Green);
                    else Print("    " + ShortKey(subKey) + "\\" + name + ": " + L("미설정", "not set"), ConsoleColor.DarkYellow);
                }
            }
            catch (Exception ex)
            {
                Print("    " + ShortKey(subKey) + "\\" + name + ": " + ex.Message, ConsoleColor.Red);
            }
        }

        static void WriteFile(string path, string content)
        {
            // WriteAllText replaces an existing file, so applying again rewrites both batch files.
            try { File.WriteAllText(path, content); Print("  [OK] " + L("생성", "Created") + ": " + Path.GetFileName(path), ConsoleColor.Green); }
            catch (Exception ex) { Print("  [!!] " + Path.GetFileName(path) + ": " + ex.Message, ConsoleColor.Red); }
        }

        static void DelFile(string path)
        {
            try
            {
                // A missing file counts as nothing to delete, not as an error.
                if (File.Exists(path)) { File.Delete(path); Print("  [OK] " + L("삭제", "DEL") + ": " + Path.GetFileName(path), ConsoleColor.Green); }
                else Print("  [..] " + L("없음", "N/A") + ": " + Path.GetFileName(path), ConsoleColor.Gray);
            }
            catch (Exception ex) { Print("  [!!] " + Path.GetFileName(path) + ": " + ex.Message, ConsoleColor.Red); }
        }

        static void ChkFile(string path)
        {
            // The size comes from FileInfo.Length in bytes.
            if (File.Exists(path))
                Print(string.Format("    {0}: OK ({1}B)", Path.GetFileName(path), new FileInfo(path).Length), ConsoleColor.Green);
            else
                Print("    " + Path.GetFileName(path) + ": " + L("없음", "not found"), ConsoleColor.DarkYellow);
        }

        static bool IsAdministrator()
        {
            // IsInRole checks the token of this process, so an administrator account running
            // without elevation under UAC gets false.
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        static string ShortKey(string subKey)
        {
            // Keeps the last two segments, e.g. SOFTWARE\Microsoft\Windows CE
            // Services\AutoStartOnConnect becomes ...\Windows CE Services\AutoStartOnConnect; a
            // path without a backslash is returned unchanged.
            var parts = subKey.Split('\\');
            return parts.Length >= 2 ? "...\\" + parts[parts.Length - 2] + "\\" + parts[parts.Length - 1] : subKey;
        }

        static Tuple<bool, string> RunCmd(string arguments)
        {
            try
            {
                // Runs the command through cmd /c with no window and both streams captured; exit
                // code 0 means success, and if the process cannot start, the exception message is
                // returned with false.
                var psi = new ProcessStartInfo { FileName = "cmd.exe", Arguments = "/c " + arguments,
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    // ReadToEnd returns once the command closes its output, so the command has
                    // normally ended before WaitForExit is reached.
                    string o = p.StandardOutput.ReadToEnd();
                    string e = p.StandardError.ReadToEnd();
                    p.WaitForExit(15000);
                    // The message is stdout followed by stderr, trimmed, so an sc error text
                    // reaches the [!!] line.
                    return Tuple.Create(p.ExitCode == 0, (o + e).Trim());
                }
            }
            catch (Exception ex) { return Tuple.Create(false, ex.Message); }
        }

        static void Print(string text, ConsoleColor color)
        {
            // Color is set for one line and reset right after, so plain Console.WriteLine calls
            // print in the default color.
            Console.ForegroundColor = color; Console.WriteLine(text); Console.ResetColor();
        }
    }
}
