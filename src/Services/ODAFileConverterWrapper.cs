/*
 * Runs the ODA File Converter command-line tool to turn a single DWG into DXF or back. Each public
 * conversion copies the file into a fresh temporary input folder and runs the converter on that
 * folder. It then copies the one expected output file to the target directory and deletes both
 * temporary folders. RunConverterAsync launches the tool through Win32 CreateProcess on a
 * separately created desktop when possible, captures stdout and stderr through anonymous pipes,
 * and waits for exit while honouring cancellation. The running Process is held in a field during
 * that wait so CancelCurrentOperation can kill it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using EvbeVio.Models;

namespace EvbeVio.Services
{
    public class ODAFileConverterWrapper
    {
        private readonly string _converterPath;
        private readonly ILogger _logger;
        /// <summary>
        /// Set only while RunConverterAsync waits for its child to exit, then reset to null. With
        /// overlapping conversions it refers to whichever call set it last.
        /// </summary>
        private Process? _currentProcess;

        #region Win32 CreateDesktop API

        /// <summary>
        /// CharSet.Unicode binds the wide-character entry point, matching the UTF-16 strings
        /// marshalled in STARTUPINFO.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool CreateProcess(
            string? lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            [System.Runtime.InteropServices.In] ref STARTUPINFO lpStartupInfo,
            [System.Runtime.InteropServices.Out] out PROCESS_INFORMATION lpProcessInformation);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(
            out IntPtr hReadPipe,
            out IntPtr hWritePipe,
            [System.Runtime.InteropServices.In] ref SECURITY_ATTRIBUTES lpPipeAttributes,
            uint nSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool SetHandleInformation(
            IntPtr hObject,
            uint dwMask,
            uint dwFlags);

        /// <summary>
        /// Creates a new desktop in the current window station; the handle is released with
        /// CloseDesktop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr CreateDesktop(
            string lpszDesktop,
            string? lpszDevice,
            IntPtr pDevmode,
            int dwFlags,
            uint dwDesiredAccess,
            IntPtr lpsa);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        /// <summary>
        /// CREATE_NO_WINDOW stops a console tool from opening a console window.
        /// CREATE_UNICODE_ENVIRONMENT only describes lpEnvironment, which is passed as null, so the
        /// child inherits the parent's environment.
        /// </summary>
        private const uint CREATE_NO_WINDOW = 0x02000000;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_USESTDHANDLES = 0x00000100;
        private const short SW_HIDE = 0;
        private const uint HANDLE_FLAG_INHERIT = 0x00000001;
        /// <summary>
        /// Passed as the flags value with HANDLE_FLAG_INHERIT as the mask, where zero clears the
        /// inherit bit.
        /// </summary>
        private const uint HANDLE_FLAG_DO_NOT_INHERIT = 0x00000000;
        private const uint DESKTOP_CREATEWINDOW = 0x0002;
        private const uint DESKTOP_READOBJECTS = 0x0001;
        private const uint DESKTOP_WRITEOBJECTS = 0x0080;
        private const uint DESKTOP_ENUMERATE = 0x0040;
        private const uint STANDARD_RIGHTS_REQUIRED = 0x000F0000;

        /// <summary>
        /// Field order and sizes must match the native STARTUPINFOW layout, and cb must hold the
        /// marshalled size, which RunConverterAsync fills in with Marshal.SizeOf.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? lpReserved;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? lpDesktop;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] public string? lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            /// <summary>
            /// bool marshals as a 4-byte Win32 BOOL by default, matching the native field.
            /// </summary>
            public bool bInheritHandle;
        }

        #endregion

        public ODAFileConverterWrapper(AppConfig config, ILogger logger)
        {
            _converterPath = config.OdaConverterPath;
            _logger = logger;
            // Fails at construction on a missing converter, so no conversion starts with a bad
            // path.
            if (!File.Exists(_converterPath)) throw new FileNotFoundException($"ODA File Converter未找到: {_converterPath}");
        }

        public async Task<string> ConvertDwgToDxfAsync(string dwgFilePath, string outputDirectory, CancellationToken ct = default)
        {
            var fileName = Path.GetFileNameWithoutExtension(dwgFilePath);
            // The converter is given whole directories, so each call gets its own GUID-named input
            // and output folders. Only this one file is converted, and the output name stays
            // predictable.
            var tempInputDir = Path.Combine(Path.GetTempPath(), "EvbeVio_Input", Guid.NewGuid().ToString("N"));
            var tempOutputDir = Path.Combine(Path.GetTempPath(), "EvbeVio_Output", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempInputDir);
                Directory.CreateDirectory(tempOutputDir);
                var tempDwgPath = Path.Combine(tempInputDir, Path.GetFileName(dwgFilePath));
                File.Copy(dwgFilePath, tempDwgPath, true);
                // Positional arguments: target version ACAD2018, output type DXF, then '0' for the
                // parameters RunConverterAsync names recursive and audit.
                await RunConverterAsync(tempInputDir, tempOutputDir, "ACAD2018", "DXF", "0", "0", ct);
                // The output is expected under the input's base name with the new extension, so
                // plan.dwg gives plan.dxf. If that file is missing, the call fails even after a
                // zero exit code.
                var dxfFileName = fileName + ".dxf";
                var tempDxfPath = Path.Combine(tempOutputDir, dxfFileName);
                if (!File.Exists(tempDxfPath)) throw new InvalidOperationException("转换失败: 未生成DXF文件");
                var finalDxfPath = Path.Combine(outputDirectory, dxfFileName);
                // Overwrites any file of the same name in outputDirectory.
                File.Copy(tempDxfPath, finalDxfPath, true);
                return finalDxfPath;
            }
            finally { CleanupDirectory(tempInputDir); CleanupDirectory(tempOutputDir); }
        }

        /// <summary>
        /// Mirrors the DWG-to-DXF path with the output type set to DWG, using the same temp-folder
        /// layout, naming rule and cleanup.
        /// </summary>
        public async Task<string> ConvertDxfToDwgAsync(string dxfFilePath, string outputDirectory, CancellationToken ct = default)
        {
            var fileName = Path.GetFileNameWithoutExtension(dxfFilePath);
            var tempInputDir = Path.Combine(Path.GetTempPath(), "EvbeVio_Input", Guid.NewGuid().ToString("N"));
            var tempOutputDir = Path.Combine(Path.GetTempPath(), "EvbeVio_Output", Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempInputDir);
                Directory.CreateDirectory(tempOutputDir);
                var tempDxfPath = Path.Combine(tempInputDir, Path.GetFileName(dxfFilePath));
                File.Copy(dxfFilePath, tempDxfPath, true);
                await RunConverterAsync(tempInputDir, tempOutputDir, "ACAD2018", "DWG", "0", "0", ct);
                var dwgFileName = fileName + ".dwg";
                var tempDwgPath = Path.Combine(tempOutputDir, dwgFileName);
                if (!File.Exists(tempDwgPath)) throw new InvalidOperationException("转换失败: 未生成DWG文件");
                var finalDwgPath = Path.Combine(outputDirectory, dwgFileName);
                File.Copy(tempDwgPath, finalDwgPath, true);
                return finalDwgPath;
            }
            finally { CleanupDirectory(tempInputDir); CleanupDirectory(tempOutputDir); }
        }

        /// <summary>
        /// 使用CreateProcess直接启动ODA进程，创建隔离的Desktop避免WindowStation冲突。
        /// </summary>
        private async Task RunConverterAsync(string inputDir, string outputDir, string version, string outputType, string recursive, string audit, CancellationToken ct)
        {
            // Directory paths are wrapped in quotes only when they contain spaces, so each one
            // stays a single argument.
            var inputArg = inputDir.Contains(" ") ? $"\"{inputDir}\"" : inputDir;
            var outputArg = outputDir.Contains(" ") ? $"\"{outputDir}\"" : outputDir;
            var arguments = $"{inputArg} {outputArg} {version} {outputType} {recursive} {audit}";

            _logger.Log($"ODA命令: {_converterPath} {arguments}");

            // 在独立的Desktop中运行ODA进程，与ODA创建的临时Station隔离
            var desktopName = $"EvbeVio_ODA_{Guid.NewGuid().ToString("N").Substring(0, 8)}";
            // Grants the rights a child needs to read, write, enumerate and create windows on the
            // new desktop, plus the standard required rights.
            uint desktopAccess = STANDARD_RIGHTS_REQUIRED | DESKTOP_READOBJECTS | DESKTOP_WRITEOBJECTS | DESKTOP_ENUMERATE | DESKTOP_CREATEWINDOW;
            var hDesktop = CreateDesktop(desktopName, null, IntPtr.Zero, 0, desktopAccess, IntPtr.Zero);
            // On failure lpDesktop is left null below, so the child starts on the caller's desktop
            // and the conversion still proceeds.
            if (hDesktop == IntPtr.Zero)
            {
                int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                _logger.Log($"CreateDesktop 失败(错误码:{err})，回退到普通启动模式");
            }

            try
            {
                // 创建匿名管道用于捕获stdout/stderr
                var sa = new SECURITY_ATTRIBUTES { nLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES)), bInheritHandle = true };
                // The security attributes make both pipe ends inheritable; the read end is then
                // made non-inheritable so the child receives only the write end.
                CreatePipe(out var hStdOutRead, out var hStdOutWrite, ref sa, 0);
                SetHandleInformation(hStdOutRead, HANDLE_FLAG_INHERIT, HANDLE_FLAG_DO_NOT_INHERIT);

                CreatePipe(out var hStdErrRead, out var hStdErrWrite, ref sa, 0);
                SetHandleInformation(hStdErrRead, HANDLE_FLAG_INHERIT, HANDLE_FLAG_DO_NOT_INHERIT);

                // STARTF_USESTDHANDLES makes the child use the three handles below: stdout and
                // stderr go to the pipe write ends, and stdin is the parent's own standard input.
                // STARTF_USESHOWWINDOW applies SW_HIDE.
                var si = new STARTUPINFO
                {
                    cb = System.Runtime.InteropServices.Marshal.SizeOf(typeof(STARTUPINFO)),
                    dwFlags = STARTF_USESHOWWINDOW | STARTF_USESTDHANDLES,
                    wShowWindow = SW_HIDE,
                    lpDesktop = hDesktop != IntPtr.Zero ? desktopName : null,
                    hStdOutput = hStdOutWrite,
                    hStdError = hStdErrWrite,
                    hStdInput = GetStdHandle(-10) // STD_INPUT_HANDLE
                };

                // With lpApplicationName null, Windows reads the program from this command line,
                // so the converter path is wrapped in quotes as one token.
                var commandLine = $"\"{_converterPath}\" {arguments}";
                
                // bInheritHandles must be true for the pipe write ends to reach the child.
                var success = CreateProcess(
                    lpApplicationName: null,
                    lpCommandLine: commandLine,
                    lpProcessAttributes: IntPtr.Zero,
                    lpThreadAttributes: IntPtr.Zero,
                    bInheritHandles: true,
                    dwCreationFlags: CREATE_NO_WINDOW | CREATE_UNICODE_ENVIRONMENT,
                    lpEnvironment: IntPtr.Zero,
                    lpCurrentDirectory: null,
                    ref si,
                    out var pi
                );

                if (!success)
                {
                    int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // All four pipe handles are closed here, since no child holds copies of them.
                    CloseHandle(hStdOutRead); CloseHandle(hStdOutWrite);
                    CloseHandle(hStdErrRead); CloseHandle(hStdErrWrite);
                    throw new InvalidOperationException($"CreateProcess 失败，错误码: {err}");
                }

                // A pipe reports end-of-file only once every write handle is closed. Without these
                // calls, ReadPipeToEnd would not return after the child exits.
                CloseHandle(hStdOutWrite);
                CloseHandle(hStdErrWrite);

                // 通过进程ID获取.NET Process对象
                using var process = Process.GetProcessById((int)pi.dwProcessId);
                _currentProcess = process;
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);

                // Kills the child when ct is cancelled. Errors, such as the process having just
                // exited, are logged rather than thrown from the callback.
                using (ct.Register(() => { try { if (!process.HasExited) { _logger.Log("检测到取消请求，正在强制终止转换进程..."); process.Kill(); } } catch (Exception ex) { _logger.Log($"强制终止进程失败: {ex.Message}"); } }))
                {
                    // Both pipes are drained concurrently from the start, so a child that fills
                    // one pipe's buffer is not blocked while the other is read.
                    var stdoutTask = Task.Run(() => ReadPipeToEnd(hStdOutRead));
                    var stderrTask = Task.Run(() => ReadPipeToEnd(hStdErrRead));

                    try
                    {
                        // Exited is raised only with EnableRaisingEvents set. The HasExited check
                        // after subscribing covers an exit that happened before the handler was
                        // attached, and TrySetResult makes a second completion harmless.
                        process.EnableRaisingEvents = true;
                        var tcs = new TaskCompletionSource<bool>();
                        process.Exited += (s, e) => tcs.TrySetResult(true);
                        if (process.HasExited) tcs.TrySetResult(true);
                        // Cancelling the wait turns ct into an OperationCanceledException here,
                        // while the other registration kills the child.
                        using (ct.Register(() => tcs.TrySetCanceled()))
                        {
                            await tcs.Task;
                        }
                    }
                    catch (OperationCanceledException) { _logger.Log("转换操作已被取消"); throw; }
                    finally { _currentProcess = null; }

                    // Awaited only after exit; each read finishes once the child's copy of its
                    // write end closes.
                    var stdout = await stdoutTask;
                    var stderr = await stderrTask;

                    // A non-zero exit code fails the call after logging both streams; on success
                    // only stdout is logged.
                    if (process.ExitCode != 0)
                    {
                        _logger.Log($"ODA转换退出码: {process.ExitCode}");
                        if (!string.IsNullOrEmpty(stderr)) _logger.Log($"ODA错误输出: {stderr}");
                        if (!string.IsNullOrEmpty(stdout)) _logger.Log($"ODA输出: {stdout}");
                        throw new InvalidOperationException($"ODA File Converter 执行失败，退出码: {process.ExitCode}");
                    }

                    if (!string.IsNullOrEmpty(stdout)) _logger.Log($"ODA输出: {stdout}");
                }
            }
            finally
            {
                // Runs even when launching or waiting throws, and closes only a desktop that was
                // actually created.
                if (hDesktop != IntPtr.Zero) CloseDesktop(hDesktop);
            }
        }

        /// <summary>
        /// The SafeFileHandle owns the pipe handle, so disposing the reader closes the read end.
        /// Any read error yields an empty string, so output capture cannot fail a conversion.
        /// </summary>
        private static string ReadPipeToEnd(IntPtr hPipe)
        {
            try
            {
                using var safeHandle = new SafeFileHandle(hPipe, true);
                using var fs = new FileStream(safeHandle, FileAccess.Read, 4096);
                using var sr = new StreamReader(fs, System.Text.Encoding.Default);
                return sr.ReadToEnd();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Does nothing unless a RunConverterAsync call is waiting on a child. Kill errors are
        /// logged, not thrown, and the waiting call then resumes through its normal exit-code
        /// check.
        /// </summary>
        public void CancelCurrentOperation()
        {
            try
            {
                if (_currentProcess != null && !_currentProcess.HasExited) { _logger.Log("强制终止当前转换进程..."); _currentProcess.Kill(); }
            }
            catch (Exception ex) { _logger.Log($"强制终止进程失败: {ex.Message}"); }
        }

        /// <summary>
        /// Recursive delete whose failures are logged and swallowed, so cleanup in a finally block
        /// cannot replace the conversion's own exception or result.
        /// </summary>
        private void CleanupDirectory(string directory)
        {
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch (Exception ex) { _logger.Log($"清理临时目录失败: {ex.Message}"); }
        }
    }
}
