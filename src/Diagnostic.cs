/*
 * Collects a one-off diagnostic snapshot of the running app and the machine into a single
 * string-keyed dictionary, then writes it as indented JSON to the log folder and opens that folder
 * in the shell. Each section runs in its own try/catch and, on failure, stores the exception text
 * under its own "...Error" key, so one broken probe does not stop the later ones. The config
 * section must run before the ACL section, because the ACL check reads the path the config section
 * stored. RunProcess is a separate helper that runs a console command and captures its exit code
 * and both output streams.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using CyvaNex;
using CyvaNex.Properties;
using CyvaNex.Utils;
using Newtonsoft.Json;

namespace CyvaNex.ErrorReporter
{
    /// <summary>
    /// Holds only static members, so there is no per-instance state and each RunDiag call builds a
    /// fresh report.
    /// </summary>
    class Diagnostic
    {

        #region Imports
        /// <summary>
        /// Its out value is only turned into its enum name for the report, and the returned status
        /// code is not checked.
        /// </summary>
        [DllImport("Shcore.dll")]
        static extern int GetProcessDpiAwareness(IntPtr hProcess, out ProcessDpiAwareness awareness);

        /// <summary>
        /// Together with GetDpiForMonitor, this resolves a monitor handle from a screen coordinate
        /// so DPI can be read per screen.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint([In] System.Drawing.Point pt, [In] uint dwFlags);

        [DllImport("Shcore.dll")]
        private static extern int GetDpiForMonitor([In]IntPtr hmonitor, [In]int dpiType, [Out]out uint dpiX, [Out]out uint dpiY);

        /// <summary>
        /// Returns how many GDI or USER objects the given process holds, and the flag chooses which
        /// kind.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);
        #endregion


        #region Hlavná funkcia

        /// <summary>
        /// Runs every probe in a fixed order on the calling thread, and mainframe is used only for
        /// its top-level control count. The final JSON write and the folder launch are outside any
        /// try/catch, so an I/O or shell failure there reaches the caller.
        /// </summary>
        internal static void RunDiag(Mainframe mainframe)
        {
            // Keys become JSON property names, and values may be dictionaries, lists or anonymous
            // objects that Newtonsoft serializes by their public properties.
            var report = new Dictionary<string, object>();

            report["OS"] = Environment.OSVersion.ToString();
            report["MachineName"] = Environment.MachineName;
            report["User"] = Environment.UserName;
            report["CLR Version"] = Environment.Version.ToString();

            // Filled by the per-screen loop further down and stored only after that loop ends.
            List<Dictionary<string, object>> screens = new List<Dictionary<string, object>>();

            // ----------- Self analysis -----------
            try
            {
                // The path is used for the file size, the version info, the last-write time and
                // the hash below.
                var asm = Assembly.GetExecutingAssembly();
                string exePath = asm.Location;
                var fileInfo = new FileInfo(exePath);
                var fileVersion = FileVersionInfo.GetVersionInfo(exePath);

                // BitConverter gives dash-separated hex pairs such as "AB-01", and removing the
                // dashes gives "AB01", so a full SHA-256 becomes 64 uppercase hex characters.
                string sha256;
                using (var stream = fileInfo.OpenRead()) // stream = prúd → dočasný dátový vstup z pevného disku
                using (var sha = SHA256.Create()) // Sha256 = hašovanie exe tým pádom vieme skontrolovať či nie je manipulovaný ↓↓
                    sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); // Ak sa aj jediný bit exe súboru zmení (napr. malware vložil kód, alebo sa exe poškodilo pri stahovaní) → hash bude úplne iný.

                // These are the versions the assembly was built against, not necessarily the ones
                // loaded. Each Tuple serializes as Item1 (name) and Item2 (version).
                var referenced = asm.GetReferencedAssemblies() // Ak ZALDENEX používa NuGet balíčky (napr. Newtonsoft.Json), musíme to vedieť.
                    .Select(a => new Tuple<string, Version>(a.Name, a.Version))
                    .ToList();

                var embeddedResources = asm.GetManifestResourceNames(); // Zoznam vložených súborov: dll, json, obrázky …

                int openFormsCount = Application.OpenForms.Count; // Dôležité pre ZALDENEX: Ukazuje, ktoré okná sú otvorené → môže to súvisieť s UI bugom.
                // Counts only the direct children of the main form, not nested controls.
                int mainControls = mainframe.Controls.Count; // Hovorí nám, aký veľký UI strom máme


                // PointerSizeBits follows from IntPtr.Size: 8 bytes gives 64 and 4 bytes gives 32.
                var architecture = new Dictionary<string, object>()
                {
                    ["Is64BitProcess"] = Environment.Is64BitProcess,
                    ["Is64BitOperatingSystem"] = Environment.Is64BitOperatingSystem,
                    ["ProcessArch"] = RuntimeInformation.ProcessArchitecture.ToString(), // Zisťujeme, či pracujeme proti x86/x64/arm64.
                    ["OSArch"] = RuntimeInformation.OSArchitecture.ToString(),
                    ["PointerSizeBits"] = IntPtr.Size * 8
                };

                // FileSizeMB is rounded to two decimals, so 5,400,000 bytes gives 5.15.
                // CompileTimeUtc is really the file's last-write time, written in the "u" sortable
                // format with a trailing Z.
                report["SelfAnalysis"] = new Dictionary<string, object>()
                {
                    ["ExePath"] = exePath,
                    ["FileSizeMB"] = Math.Round(fileInfo.Length / 1024.0 / 1024.0, 2),
                    ["FileVersion"] = fileVersion.FileVersion,
                    ["ProductVersion"] = fileVersion.ProductVersion,
                    ["CompileTimeUtc"] = File.GetLastWriteTimeUtc(exePath).ToString("u"),
                    ["SHA256"] = sha256,
                    ["ReferencedAssemblies"] = referenced,
                    ["EmbeddedResources"] = embeddedResources,
                    ["OpenForms"] = openFormsCount,
                    ["MainframeControls"] = mainControls,
                    ["Architecture"] = architecture
                };
            }
            catch (Exception exSelf)
            {
                // ToString keeps the exception type and stack trace, unlike the signature section,
                // which keeps only the message.
                report["SelfAnalysisError"] = exSelf.ToString();
            }

            // ----------- Assembly bindings + signatures -----------
            try
            {
                // The executing assembly is the managed .dll started by an .exe host, so the path
                // is turned into the .exe name. It is then changed back to get the .dll path:
                // X.dll gives X.exe, which gives X.dll.
                string exePath = Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
                string dllPath = Path.ChangeExtension(exePath, ".dll");

                report["ExeSignatureDetails"] = Utils.WinTrust.GetSignatureDetails(exePath);
                // When the .dll is missing, an anonymous object is stored and serializes as
                // {"Exists": false}.
                report["DllSignatureDetails"] = File.Exists(dllPath)
                 ? Utils.WinTrust.GetSignatureDetails(dllPath)
                : new { Exists = false };
            }
            catch (Exception ex)
            {
                report["SignatureDetailsError"] = ex.Message;
            }


            // ----------- Multi-Monitor + DPI -----------

            foreach (var s in Screen.AllScreens)
            {
                // Name, bounds and primary flag are written before the DPI attempt, so a screen
                // whose DPI lookup fails still appears, just without a DPI key.
                var dict = new Dictionary<string, object>();
                dict["Name"] = s.DeviceName;
                dict["Bounds"] = s.Bounds;
                dict["Primary"] = s.Primary;
                try
                {
                    // The point sits just inside this screen's top-left corner, so the monitor
                    // handle resolved is the one covering this screen.
                    IntPtr monitor = MonitorFromPoint(new Point(s.Bounds.Left + 1, s.Bounds.Top + 1), 2);
                    uint dpiX, dpiY;
                    GetDpiForMonitor(monitor, 0, out dpiX, out dpiY);
                    // Uses integer math on uint, so 144 dpi gives 144*100/96 = 150 ("150%"), 120
                    // gives "125%", and 100 truncates to "104%".
                    dict["DPI"] = new { X = dpiX, Y = dpiY, Scale = (dpiX * 100 / 96) + "%" };
                }
                catch { }
                screens.Add(dict);
            }
            report["Screens"] = screens;

            try
            {
                // The awareness is read for this process's own handle, and any exception is
                // swallowed, so the key is simply absent.
                GetProcessDpiAwareness(Process.GetCurrentProcess().Handle, out ProcessDpiAwareness awareness);
                report["ProcessDpiAwareness"] = awareness.ToString(); //  System Awareness / Per-Monitor Awareness / Unaware
            }
            catch { }

            // ----------- ------------- Config -------------------------------
            try
            {
                // Looks in the roaming AppData folder under the app's folder, and the whole
                // section is skipped silently when the file does not exist.
                var userConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALDENEX-App", "config.json");

                if (File.Exists(userConfigPath))
                {
                    report["ConfigFilePath"] = userConfigPath;
                    string json = File.ReadAllText(userConfigPath);
                    // DeserializeObject without a type returns a JSON object, which dynamic access
                    // reads as cfg.MainLocation.X and .Y. If MainLocation is missing, the .X
                    // access throws, and ConfigError is set next to the already stored Config.
                    dynamic cfg = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                    report["Config"] = cfg;
                    var mainLoc = cfg.MainLocation;
                    var p = new System.Drawing.Point((int)mainLoc.X, (int)mainLoc.Y);

                    // Rectangle.Contains includes the left and top edges but not the right and
                    // bottom ones. For example, (-2000, 100) with only a 1920x1080 screen at (0,0)
                    // gives false, meaning the saved window position is off every current screen.
                    bool onScreen = Screen.AllScreens.Any(s => s.Bounds.Contains(p));
                    report["MainLocationOnScreen"] = onScreen;
                }
            }
            catch (Exception ex) { report["ConfigError"] = ex.ToString(); }


            // ------------------- Embedded resources (icons) ---------------
            try
            {
                // Reads the form's designer resource entry for its icon, so the value tells
                // whether the form's resources can be loaded.
                var resMgr = new ComponentResourceManager(typeof(Mainframe));
                var iconObj = resMgr.GetObject("$this.Icon");
                report["FormIconLoaded"] = iconObj != null;
            }
            catch (Exception ex) { report["FormIconError"] = ex.ToString(); }

            // typed resource accessor
            try
            {
                // Reading the generated resource property loads the bitmap, so a missing or
                // corrupt resource shows up here as null or an exception.
                var bmp = CyvaNex.Properties.Resources.ZALDENEX_Logo;
                report["TypedResourcesIconLoaded"] = bmp != null;
            }
            catch (Exception ex) { report["TypedIconError"] = ex.ToString(); }

            //-------------- OS deep scan ----------------
            try
            {
                // All hardware queries share one try, and sys is added to the report only at the
                // end, so one failing query discards everything collected before it in this
                // section.
                var sys = new Dictionary<string, object>();

                // ── SYSTÉM A HW ──
                using var csSearcher = new ManagementObjectSearcher("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem");
                using var csResults = csSearcher.Get();
                var cs = csResults.Cast<ManagementObject>().FirstOrDefault();
                if (cs != null)
                {
                    sys["Manufacturer"] = cs["Manufacturer"];
                    sys["Model"] = cs["Model"];
                    // The WMI value is a boxed unsigned 64-bit number, so it is unboxed as ulong:
                    // 17,179,869,184 bytes gives "16384 MB".
                    sys["TotalPhysicalMemory"] = $"{(ulong)cs["TotalPhysicalMemory"] / (1024 * 1024)} MB";
                }

                // ── OS INFO ──
                using var osSearcher = new ManagementObjectSearcher("SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime FROM Win32_OperatingSystem");
                using var osResults = osSearcher.Get();
                var os = osResults.Cast<ManagementObject>().FirstOrDefault();
                if (os != null)
                {
                    sys["OS_Caption"] = os["Caption"];
                    sys["OS_Version"] = $"{os["Version"]} (Build {os["BuildNumber"]})";
                    sys["OS_Architecture"] = os["OSArchitecture"];
                    // WMI returns a DMTF datetime string, and the converter turns it into a local
                    // DateTime, which is why Uptime subtracts it from DateTime.Now. Three days, 4
                    // h 5 min 6 s prints as "03.04:05:06".
                    var bootTime = ManagementDateTimeConverter.ToDateTime(os["LastBootUpTime"].ToString());
                    sys["LastBootUpTime"] = bootTime.ToString("u");
                    sys["Uptime"] = (DateTime.Now - bootTime).ToString(@"dd\.hh\:mm\:ss");
                }

                // ── CPU ──
                using var cpuSearcher = new ManagementObjectSearcher("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
                using var cpuResults = cpuSearcher.Get();
                var cpu = cpuResults.Cast<ManagementObject>().FirstOrDefault();
                if (cpu != null)
                {
                    sys["CPU_Name"] = cpu["Name"];
                    sys["CPU_Cores"] = cpu["NumberOfCores"];
                    sys["CPU_LogicalProcessors"] = cpu["NumberOfLogicalProcessors"];
                    sys["CPU_MaxClockMHz"] = cpu["MaxClockSpeed"];
                }

                // ── PAMÄŤ (RAM) ──
                var ramModules = new List<object>();
                // One entry per installed memory module. Capacity is a ulong in bytes, so
                // 8,589,934,592 gives 8192 MB.
                using var ramSearcher = new ManagementObjectSearcher("SELECT Capacity, Speed, Manufacturer FROM Win32_PhysicalMemory");
                using var ramResults = ramSearcher.Get();
                foreach (ManagementObject ram in ramResults)
                {
                    ramModules.Add(new
                    {
                        CapacityMB = (ulong)ram["Capacity"] / (1024 * 1024),
                        SpeedMHZ = ram["Speed"],
                        Manufacturer = ram["Manufacturer"]
                    });
                }
                sys["PhysicalMemoryModules"] = ramModules;

                // ── DISKY ──
                var disks = new List<object>();
                // DriveType 3 keeps local fixed disks only. Integer division truncates, so
                // 255,000,000,000 bytes gives 237 GB, and a null Size or FreeSpace makes the
                // unboxing throw and ends the section.
                using var diskSearcher = new ManagementObjectSearcher("SELECT DeviceID, Size, FreeSpace, FileSystem FROM Win32_LogicalDisk WHERE DriveType = 3");
                using var diskResults = diskSearcher.Get();
                foreach (ManagementObject disk in diskResults)
                {
                    disks.Add(new
                    {
                        Drive = disk["DeviceID"],
                        FileSystem = disk["FileSystem"],
                        SizeGB = (ulong)disk["Size"] / (1024 * 1024 * 1024),
                        FreeGB = (ulong)disk["FreeSpace"] / (1024 * 1024 * 1024)
                    });
                }
                sys["LogicalDisks"] = disks;

                // ── SIEŤOVKY (Lokálne MAC/IP) ──
                var nics = new List<object>();
                // Only adapters with IP enabled are listed. IPAddress is a string array that can
                // mix IPv4 and IPv6, and the "as" cast yields null when WMI gives no array.
                using var nicSearcher = new ManagementObjectSearcher("SELECT Description, MACAddress, IPAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE");
                using var nicResults = nicSearcher.Get();
                foreach (ManagementObject nic in nicResults)
                {
                    nics.Add(new
                    {
                        Description = nic["Description"],
                        MACAddress = nic["MACAddress"],
                        IPAddresses = nic["IPAddress"] as string[]
                    });
                }
                sys["NetworkAdapters"] = nics;

                report["SystemHardware"] = sys;
            }
            catch (Exception exHw)
            {
                report["SystemHardwareError"] = exHw.ToString();
            }

            // ----------- Event-Log (Application) per the last 6 hours -----------
            try
            {
                // Reads the whole Application log and keeps Error entries from the last six hours
                // whose source matches the app, .NET Runtime or Application Error. Only the first
                // non-empty line of each message is kept, or null for an empty message.
                using var appLog = new EventLog("Application");
                var recent = appLog
                     .Entries.Cast<EventLogEntry>()
                    .Where(e => e.EntryType == EventLogEntryType.Error &&
                                e.TimeGenerated > DateTime.Now.AddHours(-6) &&
                                (e.Source.Contains("ZALDENEX App") || e.Source.Contains(".NET Runtime") || e.Source == "Application Error"))
                    .Select(e => new { Time = e.TimeGenerated, e.Source, Message = e.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() })
                    .ToList();
                report["RecentEventErrors"] = recent;
            }
            catch (Exception ex) { report["EventLogScanError"] = ex.ToString(); }

            // ----------------- Mini-Dump hunt ---------------
            try
            {
                // Lists only file names and local last-write times from the Windows Minidump
                // folder. The key is missing when the folder does not exist.
                var dumpDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
                if (Directory.Exists(dumpDir))
                {
                    var dumps = Directory.EnumerateFiles(dumpDir, "*.dmp")
                        .Select(f => new { File = Path.GetFileName(f), LastWrite = File.GetLastWriteTime(f) })
                        .ToList();
                    report["Minidumps"] = dumps;
                }
            }
            catch (Exception ex) { report["MinidumpScanError"] = ex.ToString(); }

            // ---------------- ACL právo config -----------
            try
            {
                // Depends on the config section having stored ConfigFilePath, so it runs only when
                // that section found the file.
                string userCfg = (report.ContainsKey("ConfigFilePath")) ? (string)report["ConfigFilePath"] : null;
                if (userCfg != null && File.Exists(userCfg))
                {
                    var fileInfo = new FileInfo(userCfg);
                    var acl = fileInfo.GetAccessControl();
                    // Includes both explicit and inherited rules, with identities translated to
                    // account names such as DOMAIN\User.
                    report["ConfigFileACLs"] = acl.GetAccessRules(true, true, typeof(NTAccount))
                                                  .Cast<FileSystemAccessRule>()
                                                  .Select(r => new
                                                  {
                                                      Identity = r.IdentityReference.Value,
                                                      Rights = r.FileSystemRights,
                                                      AccessType = r.AccessControlType
                                                  })
                                                  .ToList();
                }
            }
            catch (Exception ex) { report["ConfigAclError"] = ex.ToString(); }


            // Loaded assemblies
            var loadedAsm = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name).ToList();
            // Both lists are stored by reference, so the report holds the assemblies already
            // loaded, plus those loaded or failing to resolve while the later probes run. The
            // handlers are removed again just before serialization.
            var unresolved = new List<string>();
            AssemblyLoadEventHandler onLoad = (_, e) => loadedAsm.Add(e.LoadedAssembly.GetName().Name);
            AppDomain.CurrentDomain.AssemblyLoad += onLoad;
            // Returning null means the handler only records the name and does not supply an
            // assembly.
            ResolveEventHandler onResolve = (_, args) => { unresolved.Add(args.Name); return null; };
            AppDomain.CurrentDomain.AssemblyResolve += onResolve;
            report["LoadedAssemblies"] = loadedAsm;
            report["UnresolvedAssemblies"] = unresolved;

            // ----------------------- Native modules -------------
            try
            {
                // Module file names of every native and managed module mapped into this process,
                // without paths or versions.
                List<string> nativeModules = Process.GetCurrentProcess()
                                                    .Modules
                                                    .Cast<ProcessModule>()
                                                    .Select(m => m.ModuleName).ToList();
                report["NativeModules"] = nativeModules;
            }
            catch (Exception ex) { report["ModuleScanError"] = ex.ToString(); }

            // --------------------- GPU --------------
            try
            {
                List<object> gpus = new List<object>();
                // WMI returns one entry per video adapter, including virtual display adapters.
                using (var mos = new ManagementObjectSearcher("SELECT Name, DriverVersion FROM Win32_VideoController"))
                using (var gpuResults = mos.Get())
                {
                    foreach (var gpu in gpuResults)
                    {
                        gpus.Add(new { Name = gpu["Name"], DriverVersion = gpu["DriverVersion"] });
                    }
                }
                report["GPUControllers"] = gpus;
            }
            catch (Exception ex) { report["WmiGpuError"] = ex.ToString(); }


            // -------------------------- Windows Compatibility flags --------------
            try
            {
                // Value names under this per-user key are executable paths and values are
                // compatibility-mode strings, so only entries ending in the app's executable name
                // are kept, ignoring case.
                using (var layersKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
                {
                    if (layersKey != null)
                    {
                        var flags = layersKey.GetValueNames()
                              .Where(k => k.EndsWith("ZALDENEX App.exe", StringComparison.OrdinalIgnoreCase))
                              .Select(k => new { Path = k, Value = layersKey.GetValue(k) })
                              .ToList();
                        report["CompatLayerFlags"] = flags;
                    }
                }
            }
            catch (Exception ex) { report["CompatFlagsError"] = ex.ToString(); }


            // ---------------------------------- WinForms / GDI status ---------
            try
            {
                var wf = new Dictionary<string, object>();

                var wfAsm = typeof(System.Windows.Forms.Form).Assembly.GetName();
                wf["WinForms_Assembly"] = $"{wfAsm.Name}, v{wfAsm.Version}";

                IntPtr hProc = Process.GetCurrentProcess().Handle;
                wf["GDI_ObjectCount"] = GetGuiResources(hProc, 0);   // GR_GDIOBJECTS
                wf["USER_ObjectCount"] = GetGuiResources(hProc, 1);   // GR_USEROBJECTS

                // Each call creates a fresh Process object, so these figures are separate
                // snapshots taken moments apart.
                wf["HandleCount"] = Process.GetCurrentProcess().HandleCount;
                wf["ThreadCount"] = Process.GetCurrentProcess().Threads.Count;

                // Integer division truncates to whole megabytes, so 150,994,943 bytes gives 143.
                wf["WorkingSetMB"] = Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024);
                wf["PrivateMemoryMB"] = Process.GetCurrentProcess().PrivateMemorySize64 / (1024 * 1024);

                // Reports threads still free in the pool, meaning the maximum minus those busy,
                // not the total.
                ThreadPool.GetAvailableThreads(out int worker, out int ioThreads);
                wf["TP_AvailWorkerThreads"] = worker;
                wf["TP_AvailCompletionPortThreads"] = ioThreads;

                wf["CurrentCulture"] = CultureInfo.CurrentCulture.Name;
                wf["CurrentUICulture"] = CultureInfo.CurrentUICulture.Name;
                // This is the apartment state of the thread calling RunDiag, normally STA when
                // that is the WinForms UI thread.
                wf["ApartmentState"] = Thread.CurrentThread.GetApartmentState().ToString();

                report["WinFormsEnvironment"] = wf;
            }
            catch (Exception ex)
            {
                report["WinFormsEnvError"] = ex.ToString();
            }

            // ---------------------- Windows Service Scan + System Event Log -----
            try
            {
                // 1) Stav vybraných služieb
                var services = new[] { "eventlog", "wuauserv", "trkwks", "bits", "TrustedInstaller" };
                // The inner try per service means one missing or inaccessible service adds an
                // Error entry instead of stopping the scan.
                var svcReport = new List<object>();
                foreach (var name in services)
                {
                    try
                    {
                        using var sc = new ServiceController(name);
                        // Reading Status is what queries the service, so an unknown service name
                        // throws here rather than in the constructor.
                        svcReport.Add(new { Service = name, Status = sc.Status.ToString() });
                    }
                    catch (Exception ex) { svcReport.Add(new { Service = name, Error = ex.GetType().Name + ": " + ex.Message }); }
                }
                report["CriticalServices"] = svcReport;

                // 2) Posledné Warning/Error z System logu (1 deň)
                using var sysLog = new System.Diagnostics.EventLog("System");
                // Keeps System log warnings and errors from the last 24 hours, with the first
                // non-empty line of each message, or null for an empty message.
                var sysEvents = sysLog.Entries.Cast<EventLogEntry>()
                              .Where(e => (e.EntryType == EventLogEntryType.Error ||
                                           e.EntryType == EventLogEntryType.Warning) &&
                                          e.TimeGenerated > DateTime.Now.AddDays(-1))
                              .Select(e => new
                              {
                                  Time = e.TimeGenerated,
                                  Type = e.EntryType.ToString(),
                                  Source = e.Source,
                                  Message = e.Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
                              })
                              .ToList();
                report["SystemLog"] = sysEvents;

                // 3) Windows Update stav + Reboot-Pending
                try
                {
                    // The update service is queried again with its own try, so a failure here does
                    // not stop the reboot check.
                    using var wu = new ServiceController("wuauserv");
                    report["WindowsUpdateService"] = wu.Status.ToString();
                }
                catch (Exception ex)
                {
                    report["WindowsUpdateServiceError"] = ex.Message;
                }

                // Reboot pending flag (CBS/Reboot-Pending)
                bool rebootPending = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") != null;
                report["RebootPending"] = rebootPending;
            }
            catch (Exception ex)
            {
                report["OSDeepScanError"] = ex.ToString();
            }

            AppDomain.CurrentDomain.AssemblyLoad -= onLoad;
            AppDomain.CurrentDomain.AssemblyResolve -= onResolve;

            // Uloženie JSON reportu
            var diagnosticContent = Newtonsoft.Json.JsonConvert.SerializeObject(report, Newtonsoft.Json.Formatting.Indented);
            // The file name is fixed, so each run overwrites the previous report in the log
            // folder.
            File.WriteAllText(Path.Combine(Config.Instance.PathLogs, "CyvaNexDiag_Report.json"), diagnosticContent);

            // With shell execute and the "open" verb, a folder path opens in the file manager. The
            // returned Process is not used.
            Process.Start(new ProcessStartInfo
            {
                FileName = Config.Instance.PathLogs,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        #endregion

        /// <summary>
        /// Returns the exit code and the trimmed stdout and stderr.
        /// </summary>
        internal static (int,string,string) RunProcess(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Disposing releases the process handle once the exit code has been read.
            using var p = Process.Start(psi);
            // Stderr is drained asynchronously while stdout is read synchronously, so neither pipe
            // buffer can fill up and block the child while the parent waits on the other stream.
            var stderrTask = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            string stderr = stderrTask.Result;
            // Called after both streams reach end-of-file so the exit code is available.
            p.WaitForExit();
            return (p.ExitCode, stdout.Trim(), stderr.Trim());
        }
    }

}
