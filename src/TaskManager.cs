/*
 * Starts, finds and stops the processes behind configured launchers, and keeps and streams their
 * console output. GetRunningApps lists all OS processes once per call (ps on Unix, WMI
 * Win32_Process on Windows) and flags each launcher whose command appears in a process command
 * line. LaunchApp picks a shell by platform, wires stdout/stderr into a per-PID AppOutputCache and
 * into WebSocket messages, then starts reading output on a background task. StopApp kills the
 * whole process tree and drops the cache entry. Both LaunchApp and StopApp end by announcing the
 * process-list change, and active groups are recalculated only once SetConfig has stored a
 * configuration.
 */
using App.Model.Config;
using App.Model.System;
using App.Model.WebSockets;
using App.Service.Proxy;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace App.Service.System;

public class TaskManager
{
    private readonly CommandLineService _commandLineService;
    private readonly GroupTrackingService _groupTrackingService;
    /// <summary>
    /// Output caches keyed by the PID returned from Process.Start; an entry is added only after a
    /// successful start and removed only by StopApp, so this map also defines which PIDs count as
    /// managed.
    /// </summary>
    private readonly ConcurrentDictionary<int, AppOutputCache> _appOutputCaches = new();
    /// <summary>
    /// Stays null until SetConfig is called, and until then NotifyProcessListChanged skips the
    /// active-group recalculation.
    /// </summary>
    private ConfigModel? _lastConfig;

    public TaskManager(CommandLineService commandLineService, GroupTrackingService groupTrackingService)
    {
        _commandLineService = commandLineService;
        _groupTrackingService = groupTrackingService;
    }

    public void SetConfig(ConfigModel config)
    {
        _lastConfig = config;
    }

    /// <summary>
    /// Returns a copy of the current keys, so callers can hold or change it without touching the
    /// live dictionary.
    /// </summary>
    public HashSet<int> GetManagedPids()
    {
        return new HashSet<int>(_appOutputCaches.Keys);
    }

    /// <summary>
    /// Mutates the given launcher objects in place and returns the same sequence; the process list
    /// is fetched once and shared by every launcher check in this call.
    /// </summary>
    public IEnumerable<ConfigAppModel> GetRunningApps(IEnumerable<ConfigAppModel> apps)
    {
        var systemProcesses = GetSystemProcesses();

        foreach (var app in apps)
        {
            foreach (var launcher in app.Launchers)
            {
                // Clearing first means a launcher whose process has gone disappears from the
                // running set instead of keeping a stale PID.
                ResetLauncherState(launcher);
                
                // Takes the first matching process in enumeration order; two launchers with
                // overlapping commands can both resolve to the same PID.
                var matchingProcess = FindMatchingProcess(systemProcesses, launcher);

                if (matchingProcess != null)
                {
                    launcher.IsRunning = true;
                    launcher.ProcessId = matchingProcess.Pid;
                }
            }
        }

        return apps;
    }

    private void ResetLauncherState(ConfigAppLauncherModel launcher)
    {
        launcher.IsRunning = false;
        launcher.ProcessId = null;
    }

    /// <summary>
    /// A listing failure on either platform yields an empty list, so every launcher is then
    /// reported as not running instead of throwing.
    /// </summary>
    private List<SystemProcessInfo> GetSystemProcesses()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return GetWindowsProcesses();
        
        return GetUnixProcesses();
    }

    private List<SystemProcessInfo> GetUnixProcesses()
    {
        var processes = new List<SystemProcessInfo>();

        try 
        {
            using var psProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ps",
                    Arguments = "-eo pid,args",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            psProcess.Start();
            // Reading stdout to the end before waiting lets ps finish writing; the 5-second wait
            // only bounds how long the call lingers after that.
            var output = psProcess.StandardOutput.ReadToEnd();
            psProcess.WaitForExit(5000);

            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            
            // Skip header line
            foreach (var line in lines.Skip(1))
            {
                // Example: the line "  4821 node server.js --port 3000" trims to "4821 node
                // server.js --port 3000", splits at index 4 into PID 4821 and command "node
                // server.js --port 3000"; lines whose first token is not an integer, including the
                // header, are dropped.
                var trimmedLine = line.TrimStart();
                var spaceIndex = trimmedLine.IndexOf(' ');
                
                if (spaceIndex > 0)
                {
                    var pidStr = trimmedLine.Substring(0, spaceIndex);
                    var command = trimmedLine[(spaceIndex + 1)..].TrimStart();

                    if (int.TryParse(pidStr, out var pid))
                    {
                        processes.Add(new SystemProcessInfo(pid, command));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If process enumeration fails, return empty list
            Console.WriteLine($"Error getting Unix processes: {ex.Message}");
        }

        return processes;
    }

    private List<SystemProcessInfo> GetWindowsProcesses()
    {
        var processes = new List<SystemProcessInfo>();

        try
        {
            using var searcher = new global::System.Management.ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process");
            using var results = searcher.Get();

            foreach (global::System.Management.ManagementBaseObject process in results)
            {
                var pid = Convert.ToInt32(process["ProcessId"]);
                // CommandLine can come back null for processes whose details are not readable, so
                // it becomes an empty string and simply never matches.
                var command = process["CommandLine"]?.ToString() ?? "";
                processes.Add(new SystemProcessInfo(pid, command));
            }
        }
        catch (Exception ex)
        {
            // If process enumeration fails, return empty list
            Console.WriteLine($"Error getting Windows processes: {ex.Message}");
        }

        return processes;
    }

    private SystemProcessInfo? FindMatchingProcess(List<SystemProcessInfo> processes, ConfigAppLauncherModel launcher)
    {
        // An empty command is a substring of every process line, so it matches none.
        if (string.IsNullOrWhiteSpace(launcher.Command))
            return null;

        // Lowercased once here so every comparison in IsProcessMatching is case-insensitive
        // without lowering the launcher command per process.
        var launcherCommandLower = launcher.Command.ToLowerInvariant();

        foreach (var process in processes)
        {
            if (IsProcessMatching(process, launcherCommandLower))
                return process;
        }

        return null;
    }

    private bool IsProcessMatching(SystemProcessInfo process, string launcherCommandLower)
    {
        // Substring matching: launcher "npm start" matches a process line "node
        // /usr/lib/npm-cli.js npm start" because the whole launcher text appears inside it.
        var processCommandLower = process.Command.ToLowerInvariant();
        // The nx flag only controls extra diagnostic logging; it does not change the match result.
        var isNxProcess = processCommandLower.Contains("nx ");

        // Full command match
        if (processCommandLower.Contains(launcherCommandLower))
        {
            if (isNxProcess)
            {
                Console.WriteLine($"[NX MATCH] PID={process.Pid} | full match | process='{process.Command}' | launcher='{launcherCommandLower}'");
            }
            return true;
        }

        // Match on the first three words of the launcher command
        var launcherParts = launcherCommandLower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Fallback for launchers of three or more words: "npm run dev --port 4200" reduces to "npm
        // run dev", so a process started with different trailing flags still matches; launchers of
        // one or two words get only the full match.
        if (launcherParts.Length >= 3)
        {
            var pattern = string.Join(" ", launcherParts.Take(3));
            if (processCommandLower.Contains(pattern))
            {
                if (isNxProcess)
                {
                    Console.WriteLine($"[NX MATCH] PID={process.Pid} | 3-part match | process='{process.Command}' | pattern='{pattern}'");
                }
                return true;
            }
        }

        if (isNxProcess)
        {
            Console.WriteLine($"[NX NO MATCH] PID={process.Pid} | process='{process.Command}' | launcher='{launcherCommandLower}'");
        }

        return false;
    }

    /// <summary>
    /// Returns the PID of the started process; throws ArgumentException on an empty command, and a
    /// friendly InvalidOperationException when the start failure text looks like a busy port.
    /// </summary>
    public int LaunchApp(ConfigAppLauncherModel launcher, string appName = "")
    {
        if (string.IsNullOrEmpty(launcher.Command))
            throw new ArgumentException("Launch command cannot be empty");

        // Command and working directory both pass through ProxyService.GetCurrentValue before use,
        // while the console echo after start prints the raw launcher.Command.
        var command = ProxyService.GetCurrentValue(launcher.Command);

        // The command string is always handed to a shell (bash -c, cmd /c or a custom shell)
        // instead of being split into executable and arguments here.
        var (fileName, arguments) = GetPlatformSpecificCommand(command);
        
        // Enhanced logging for debugging
        Console.WriteLine($"[LAUNCH] Starting app: {appName} / {launcher.Name}");
        Console.WriteLine($"[LAUNCH] Original command: {command}");
        Console.WriteLine($"[LAUNCH] FileName: {fileName}");
        Console.WriteLine($"[LAUNCH] Arguments: {arguments}");
        Console.WriteLine($"[LAUNCH] WorkingDirectory: {launcher.WorkingDirectory ?? "(not set)"}");
        Console.WriteLine($"[LAUNCH] Platform: {(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows" : "Linux/Mac")}");
        
        // A null working directory stays null, so the child inherits this server's current
        // directory.
        var workingDirectory = launcher.WorkingDirectory != null 
            ? ProxyService.GetCurrentValue(launcher.WorkingDirectory) 
            : null;
            
        // Shell execution is off because output redirection requires it; stdin is redirected too,
        // so the child gets a pipe instead of this server's console.
        var processStartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true
        };
        
        Console.WriteLine($"[LAUNCH] ProcessStartInfo created:");
        Console.WriteLine($"[LAUNCH]   UseShellExecute: {processStartInfo.UseShellExecute}");
        Console.WriteLine($"[LAUNCH]   RedirectStandardOutput: {processStartInfo.RedirectStandardOutput}");
        Console.WriteLine($"[LAUNCH]   CreateNoWindow: {processStartInfo.CreateNoWindow}");

        // The handlers below capture process and outputCache directly, so they work even though
        // the dictionary entry is only added after Start.
        var process = new Process { StartInfo = processStartInfo };
        
        // Create cache for this process
        var outputCache = new AppOutputCache();

        // Setup output handlers BEFORE starting the process
        process.OutputDataReceived += (sender, e) =>
        {
            // Empty and null lines are dropped, so blank output lines are neither cached, streamed
            // nor echoed.
            if (string.IsNullOrEmpty(e.Data))
                return;

            // Cache the output
            outputCache.AddOutput(e.Data, OutputType.Standard);

            // Send to WebSocket clients
            SendOutputViaWebSocket(process.Id, e.Data, OutputType.Standard, false);

            // Console echo is optional, but caching and WebSocket streaming happen regardless of
            // this flag.
            if (!_commandLineService.IsAppsOutputDisabled)
            {
                Console.WriteLine($"[{appName}:{launcher.Name}] {e.Data}");
            }
        };

        process.ErrorDataReceived += (sender, e) =>
        {
            if (string.IsNullOrEmpty(e.Data))
                return;

            // Cache the error output
            outputCache.AddOutput(e.Data, OutputType.Error);

            // Send to WebSocket clients
            SendOutputViaWebSocket(process.Id, e.Data, OutputType.Error, false);

            if (!_commandLineService.IsAppsOutputDisabled)
            {
                Console.WriteLine($"[{appName}:{launcher.Name}] ERROR: {e.Data}");
            }
        };

        // Start the process first
        try
        {
            Console.WriteLine($"[LAUNCH] Calling process.Start()...");
            // Handlers must already be attached here; process.Id is first valid after this call,
            // which is why the handlers read it lazily.
            var started = process.Start();
            Console.WriteLine($"[LAUNCH] process.Start() returned: {started}");
            Console.WriteLine($"[LAUNCH] Process ID: {process.Id}");
            Console.WriteLine($"[LAUNCH] Process HasExited: {process.HasExited}");
            
            // Store cache AFTER the process is started and we have a PID
            _appOutputCaches[process.Id] = outputCache;
            launcher.ProcessId = process.Id;
        }
        catch (Exception ex)
        {
            // Log detailed exception information
            Console.WriteLine($"[LAUNCH] ERROR: Exception during process.Start()");
            Console.WriteLine($"[LAUNCH] ERROR: Type: {ex.GetType().FullName}");
            Console.WriteLine($"[LAUNCH] ERROR: Message: {ex.Message}");
            Console.WriteLine($"[LAUNCH] ERROR: StackTrace: {ex.StackTrace}");
            if (ex.InnerException != null)
            {
                Console.WriteLine($"[LAUNCH] ERROR: InnerException: {ex.InnerException.Message}");
            }
            
            // Check if it's a port conflict error
            if (IsPortConflictError(ex.Message) || IsPortConflictError(ex.InnerException?.Message))
            {
                // Only the message text is checked, against IsPortConflictError's phrases; any
                // other start failure is rethrown unchanged by the bare throw below, keeping its
                // stack trace.
                throw new InvalidOperationException("Port is already in use. Please free the port before starting the application.");
            }
            
            throw;
        }

        // Log startup messages to console
        Console.WriteLine($"> app starting: {appName} / {launcher.Name}");
        Console.WriteLine($"    {launcher.Command}");

        // Start reading output asynchronously in background
        Task.Run(() =>
        {
            // Reading begins on a background task so LaunchApp returns the PID without waiting;
            // output written before reading starts remains in the redirected pipe and is delivered
            // once the read begins.
            try
            {
                Console.WriteLine($"[LAUNCH] Starting async output reading for PID {process.Id}...");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                Console.WriteLine($"[LAUNCH] Async output reading started for PID {process.Id}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAUNCH] ERROR: Exception during BeginOutputReadLine/BeginErrorReadLine");
                Console.WriteLine($"[LAUNCH] ERROR: {ex.Message}");
                
                // A failure here cannot reach the caller, so it is recorded as an error line in
                // the cache and pushed to clients instead.
                var errorMessage = IsPortConflictError(ex.Message) || IsPortConflictError(ex.InnerException?.Message)
                    ? "Port is already in use. Please free the port before starting the application."
                    : $"Error reading process output: {ex.Message}";
                    
                outputCache.AddOutput(errorMessage, OutputType.Error);
                SendOutputViaWebSocket(process.Id, errorMessage, OutputType.Error, false);
            }
        });

        // Notify process list change
        NotifyProcessListChanged();

        // The cache entry and any console or WebSocket output use this same PID, which is what
        // callers later pass to GetAppOutput or StopApp.
        return process.Id;
    }

    /// <summary>
    /// Requires launcher.ProcessId to be set and positive; validation errors escape as
    /// ArgumentException, while anything thrown inside the try is rewrapped as
    /// InvalidOperationException.
    /// </summary>
    public ConfigAppLauncherModel StopApp(ConfigAppLauncherModel launcher, string appName = "")
    {
        if (!launcher.ProcessId.HasValue || launcher.ProcessId.Value <= 0)
            throw new ArgumentException("Invalid process ID");
    
        try
        {
            // Log shutdown messages to console
            Console.WriteLine($"> app stopping: {appName} / {launcher.Name}");
            // Order matters: the tree is killed first, then the cache entry keyed by this PID is
            // removed, then ProcessId is cleared and listeners are notified; IsRunning is left
            // untouched here and is refreshed by the next GetRunningApps.
            Console.WriteLine($"    {launcher.ProcessId.Value}/{launcher.Command}");

            // Kill process tree
            KillProcessTree(launcher.ProcessId.Value);
            
            // Clean up cache
            _appOutputCaches.TryRemove(launcher.ProcessId.Value, out _);

            // Log completion messages to console
            Console.WriteLine($"> app stopped: {appName} / {launcher.Name}");
            Console.WriteLine($"    {launcher.ProcessId.Value}/{launcher.Command}");

            // Update state
            launcher.ProcessId = null;

            // Notify process list change
            NotifyProcessListChanged();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"> app stop failed: {appName} / {launcher.Name}");
            Console.WriteLine($"    {launcher.Command} - {ex.Message}");
            throw new InvalidOperationException($"Failed to stop process: {ex.Message}");
        }

        return launcher;
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that PID, and Kill or HasExited
    /// can throw InvalidOperationException once it has exited, so both are treated as already
    /// stopped.
    /// </summary>
    private void KillProcessTree(int pid)
    {
        try
        {
            // The handle is taken before the platform tree kill so the root process can still be
            // checked and killed afterwards if the tree kill missed it.
            var process = Process.GetProcessById(pid);
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                KillProcessTreeOnWindows(pid);
            else
                KillProcessTreeOnUnix(pid);

            // Ensure main process is terminated
            if (!process.HasExited)
            {
                // Waits at most 3 seconds; the method returns even if the process has not exited
                // by then.
                process.Kill();
                process.WaitForExit(3000);
            }
        }
        catch (ArgumentException)
        {
            // Process already exited
        }
        catch (InvalidOperationException)
        {
            // Process already exited
        }
    }

    private void KillProcessTreeOnWindows(int pid)
    {
        // taskkill /T ends the process and all its descendants and /F forces it; the exit code is
        // not checked, and the root is re-checked by the caller.
        using var killProcess = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = $"/PID {pid} /T /F",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };

        killProcess.Start();
        if (!killProcess.WaitForExit(5000))
            killProcess.Kill();
    }

    /// <summary>
    /// The whole tree is killed first and pkill -P then signals any direct children left; the
    /// process-group kill runs only if either of these throws, and every path ends with a fixed
    /// one-second pause before the caller checks the root process.
    /// </summary>
    private void KillProcessTreeOnUnix(int pid)
    {
        try
        {
            // pkill -P reaches only direct children, and once they die their own children are
            // reparented and out of its reach, so the whole tree is killed first.
            using var rootProcess = Process.GetProcessById(pid);
            rootProcess.Kill(entireProcessTree: true);

            // Kill child processes by parent PID
            using var pkillProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "pkill",
                    Arguments = $"-P {pid}",  // Kill processes with this parent PID
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            pkillProcess.Start();
            if (!pkillProcess.WaitForExit(3000))
                pkillProcess.Kill();
        }
        catch
        {
            // Fallback: try to kill the process group using kill command
            try
            {
                // The negative PID sends SIGTERM to the process group whose ID equals pid.
                using var killProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "kill",
                        Arguments = $"-TERM -{pid}",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                killProcess.Start();
                if (!killProcess.WaitForExit(3000))
                    killProcess.Kill();
            }
            catch
            {
                // Ignore if both methods fail
            }
        }
        
        // Give processes time to cleanup child processes
        Thread.Sleep(1000);
    }

    /// <summary>
    /// Unknown or already stopped PIDs yield an empty sequence instead of null.
    /// </summary>
    public IEnumerable<AppOutputEntry> GetAppOutput(int pid)
    {
        if (_appOutputCaches.TryGetValue(pid, out var cache))
        {
            return cache.GetOutput();
        }
        
        return Enumerable.Empty<AppOutputEntry>();
    }

    /// <summary>
    /// Replays the whole cached history for one PID as a single message flagged IsFromCache;
    /// nothing is sent when the PID has no cache or the cache is empty.
    /// </summary>
    public void SendCachedOutputForPid(int pid)
    {
        if (!_appOutputCaches.TryGetValue(pid, out var cache))
            return;

        var cachedOutput = cache.GetOutput();
        if (!cachedOutput.Any())
            return;

        // Cached entries keep their original timestamps and types, unlike live lines, which are
        // stamped when forwarded.
        var outputMessage = new AppOutputMessageModel
        {
            Pid = pid,
            IsFromCache = true,
            OutputEntries = cachedOutput.Select(entry => new AppOutputEntryModel
            {
                Timestamp = entry.Timestamp,
                Output = entry.Output,
                Type = entry.Type
            }).ToList()
        };

        var message = new MessageModel
        {
            Type = MessageTypeEnum.AppOutput,
            WatchedPids = new List<int> { pid }
        };
        message.SetData(outputMessage);

        WebSocketService.Emit(message);
    }

    /// <summary>
    /// Each live line becomes its own message with one entry, tagged with the PID in both the
    /// payload and WatchedPids.
    /// </summary>
    private void SendOutputViaWebSocket(int pid, string output, OutputType type, bool isFromCache)
    {
        var outputMessage = new AppOutputMessageModel
        {
            Pid = pid,
            IsFromCache = isFromCache,
            OutputEntries = new List<AppOutputEntryModel>
            {
                new AppOutputEntryModel
                {
                    // The timestamp is taken at forwarding time in UTC, not when the child wrote
                    // the line.
                    Timestamp = DateTime.UtcNow,
                    Output = output,
                    Type = type
                }
            }
        };

        var message = new MessageModel
        {
            Type = MessageTypeEnum.AppOutput,
            WatchedPids = new List<int> { pid }
        };
        message.SetData(outputMessage);

        WebSocketService.Emit(message);
    }

    /// <summary>
    /// Always emits the list-change event; active groups are recalculated from the configuration
    /// stored by SetConfig.
    /// </summary>
    private void NotifyProcessListChanged()
    {
        WebSocketService.EmitProcessListChanged();
        
        // Recalculate active groups when process list changes
        if (_lastConfig != null)
        {
            var activeGroups = _groupTrackingService.CalculateActiveGroups(_lastConfig.Groups, _lastConfig.Apps);
            WebSocketService.EmitActiveGroupsChanged(activeGroups);
        }
    }

    private (string fileName, string arguments) GetPlatformSpecificCommand(string command)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetWindowsSpecificCommand(command);
        }
        else
        {
            // Non-Windows platforms always use /bin/bash -c with the command as one quoted
            // argument.
            return ("/bin/bash", $"-c {QuoteArgument(command)}");
        }
    }

    /// <summary>
    /// Wraps the command in double quotes so the argument parser hands it over unchanged: inner
    /// quotes are escaped, and backslashes before a quote or the closing quote are doubled.
    /// </summary>
    private static string QuoteArgument(string command)
    {
        var escaped = Regex.Replace(command, @"(\\*)""", @"$1$1\""");
        return $"\"{Regex.Replace(escaped, @"(\\+)$", "$1$1")}\"";
    }

    /// <summary>
    /// Determines the best way to execute a command on Windows.
    /// Supports native Windows commands, a custom shell, and bash (via Git Bash or WSL).
    /// </summary>
    private (string fileName, string arguments) GetWindowsSpecificCommand(string command)
    {
        // First, check if this is a native Windows command
        // Native Windows commands should be executed via cmd.exe
        Console.WriteLine($"[WIN_CMD] Getting Windows command for: {command}");
        
        // Resolution order: native Windows command, SHELL_COMMAND, BASH_PATH, bash.exe or sh.exe
        // on PATH, known Git Bash folders, a where lookup for bash.exe, and finally cmd.exe; the
        // first hit wins.
        if (IsNativeWindowsCommand(command))
        {
            Console.WriteLine($"[WIN_CMD] Detected native Windows command, using cmd.exe");
            return ("cmd.exe", $"/c {command}");
        }

        // Check for a custom shell command environment variable
        // Format: "<shell path> [arguments]", where %cmd in the arguments is replaced by the command
        var customShellCommand = Environment.GetEnvironmentVariable("SHELL_COMMAND");
        Console.WriteLine($"[WIN_CMD] SHELL_COMMAND env: {customShellCommand ?? "(not set)"}");
        
        if (!string.IsNullOrEmpty(customShellCommand))
        {
            // Splits only at the first space: "C:\tools\sh.exe -lc %cmd" gives shell
            // "C:\tools\sh.exe" and arguments "-lc %cmd", which become "-lc npm start" for the
            // command "npm start".
            var parts = customShellCommand.Split(' ', 2);
            var shellPath = parts[0];
            
            // A missing shell file is only logged, and resolution continues with BASH_PATH.
            if (File.Exists(shellPath))
            {
                // If there are additional arguments, use them; otherwise just use -c
                var result = parts.Length > 1 
                    ? (shellPath, parts[1].Replace("%cmd", command))
                    : (shellPath, $"-c {QuoteArgument(command)}");
                Console.WriteLine($"[WIN_CMD] Using custom SHELL_COMMAND: {result.Item1} {result.Item2}");
                return result;
            }
            else
            {
                Console.WriteLine($"[WIN_CMD] Custom shell path not found: {shellPath}");
            }
        }

        // Check for custom bash path environment variable
        var customBashPath = Environment.GetEnvironmentVariable("BASH_PATH");
        Console.WriteLine($"[WIN_CMD] BASH_PATH env: {customBashPath ?? "(not set)"}");
        
        // BASH_PATH is used only when it names an existing file; otherwise the search moves on to
        // PATH.
        if (!string.IsNullOrEmpty(customBashPath) && File.Exists(customBashPath))
        {
            Console.WriteLine($"[WIN_CMD] Using custom BASH_PATH: {customBashPath}");
            return (customBashPath, $"-c {QuoteArgument(command)}");
        }

        // Check if bash is available in PATH
        var bashInPath = FindBashInPath();
        // This uses the first PATH directory holding bash.exe or sh.exe, so sh.exe in an earlier
        // directory beats bash.exe in a later one.
        Console.WriteLine($"[WIN_CMD] Bash from PATH: {bashInPath ?? "(not found)"}");
        
        if (bashInPath != null)
        {
            Console.WriteLine($"[WIN_CMD] Using bash from PATH: {bashInPath}");
            return (bashInPath, $"-c {QuoteArgument(command)}");
        }

        // Check common Git Bash installation locations
        var gitBashPaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "usr", "bin", "bash.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "", "Git", "usr", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "usr", "bin", "bash.exe"),
        };
        
        Console.WriteLine($"[WIN_CMD] Checking Git bash paths...");
        // Checked in array order: 64-bit Program Files, then the x86 folder, then the per-user
        // LocalAppData install, each trying bin before usr\bin.
        foreach (var gitPath in gitBashPaths)
        {
            if (!string.IsNullOrEmpty(gitPath))
            {
                var exists = File.Exists(gitPath);
                Console.WriteLine($"[WIN_CMD]   {gitPath}: {(exists ? "EXISTS" : "not found")}");
                if (exists)
                {
                    Console.WriteLine($"[WIN_CMD] Using Git bash: {gitPath}");
                    return (gitPath, $"-c {QuoteArgument(command)}");
                }
            }
        }
        
        // Check if bash.exe (e.g. WSL) is available
        var wslAvailable = IsCommandAvailable("bash.exe");
        Console.WriteLine($"[WIN_CMD] bash.exe available in PATH: {wslAvailable}");
        // Unlike the PATH scan, this asks the where tool and launches the bare name bash.exe,
        // leaving the actual resolution to process start.
        if (wslAvailable)
        {
            Console.WriteLine($"[WIN_CMD] Using bash.exe from PATH");
            return ("bash.exe", $"-c {QuoteArgument(command)}");
        }

        // Last resort: try cmd.exe, but warn that it may not work for bash scripts
        Console.WriteLine($"[WIN_CMD] WARNING: No bash shell found on Windows. Falling back to cmd.exe.");
        Console.WriteLine($"[WIN_CMD] Tip: Set BASH_PATH or SHELL_COMMAND environment variable to specify custom shell path.");
        // Reached only when no shell was found; the command then runs under cmd.exe with the same
        // /c form used for native commands.
        return ("cmd.exe", $"/c {command}");
    }

    /// <summary>
    /// Checks if the command is a native Windows command that should be executed via cmd.exe.
    /// </summary>
    private bool IsNativeWindowsCommand(string command)
    {
        // Normalize command: lower-case and trim, then check the first token
        var normalized = command.ToLowerInvariant().Trim();
        
        // Extract first token (command name)
        var parts = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the first word decides: "Code.exe ." becomes "code.exe", then "code", which is in
        // the set, so it runs via cmd.exe; "npm start" gives "npm", which is not.
        var firstToken = parts.FirstOrDefault() ?? "";
        
        // Check if first token ends with .exe and extract base name
        if (firstToken.EndsWith(".exe"))
        {
            // Strips the four characters of ".exe" so "notepad.exe" and "notepad" compare the
            // same.
            firstToken = firstToken[..^4]; // Remove .exe
        }
        
        // Known native Windows commands (without .exe extension)
        var nativeCommands = new HashSet<string>
        {
            "notepad", "calc", "mspaint", "explorer", "cmd", "powershell", "pwsh", 
            "start", "taskkill", "tasklist", "systeminfo", "ipconfig", "ping", 
            "netstat", "nslookup", "tracert", "msiexec", "regedit", "control",
            "devenv", "code", "winget", "wt", "msedge", "chrome", "firefox"
        };

        // Check if the first token matches a native command
        var isNative = nativeCommands.Contains(firstToken);
        
        Console.WriteLine($"[WIN_CMD] IsNativeWindowsCommand check: '{firstToken}' -> {isNative}");
        
        // Also check by full path patterns (e.g., "C:\Windows\System32\cmd.exe")
        if (!isNative)
        {
            // Check for full Windows paths
            var isWindowsPath = normalized.StartsWith("c:\\") || normalized.StartsWith("d:\\") || normalized.Contains(":\\");
            // Any drive-style ":\" anywhere in the command counts, so "node C:\app\server.js" is
            // also sent to cmd.exe even though node is not in the list.
            if (isWindowsPath)
            {
                Console.WriteLine($"[WIN_CMD] Command contains Windows path, treating as native");
                return true;
            }
        }
        
        return isNative;
    }

    /// <summary>
    /// Finds bash.exe or sh.exe in the system PATH.
    /// </summary>
    private string? FindBashInPath()
    {
        // Check for bash.exe or sh.exe in PATH
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar))
            return null;

        // Splits on the platform's PATH separator (';' on Windows); empty segments from doubled
        // separators are skipped below.
        var paths = pathVar.Split(Path.PathSeparator);
        // Within one directory bash.exe is tried before sh.exe.
        var shells = new[] { "bash.exe", "sh.exe" };

        foreach (var dir in paths)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            
            foreach (var shell in shells)
            {
                try
                {
                    // Path.Combine can throw on malformed PATH entries, so a bad entry is skipped
                    // instead of aborting the search.
                    var fullPath = Path.Combine(dir, shell);
                    if (File.Exists(fullPath))
                    {
                        return fullPath;
                    }
                }
                catch
                {
                    // Ignore invalid paths
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks if a command is available in PATH.
    /// </summary>
    private bool IsCommandAvailable(string command)
    {
        try
        {
            using var testProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "where",
                    Arguments = command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            testProcess.Start();
            if (!testProcess.WaitForExit(2000))
                testProcess.Kill();
            // where exits with 0 when it finds the name; one still running after 2 seconds is
            // killed, and its ExitCode is then not 0 or throws, so the catch reports false.
            return testProcess.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks if the error message indicates a port conflict.
    /// </summary>
    private bool IsPortConflictError(string? errorMessage)
    {
        // Null and empty messages are never a port conflict, which lets callers pass
        // InnerException?.Message directly.
        if (string.IsNullOrEmpty(errorMessage))
            return false;
            
        var portConflictIndicators = new[]
        {
            "port is already in use",
            "address already in use",
            "EADDRINUSE",
            "port already in use",
            "listen EADDRINUSE",
            "bind: address already in use",
            "cannot bind to port"
        };
        
        // Case-insensitive substring test against each phrase: "Error: listen eaddrinuse :::3000"
        // matches "listen EADDRINUSE" and "EADDRINUSE".
        return portConflictIndicators.Any(indicator => 
            errorMessage.Contains(indicator, StringComparison.OrdinalIgnoreCase));
    }
}
