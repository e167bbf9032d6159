/*
 * Starts a program in the console user's desktop session, using that user's primary token and
 * environment. LaunchAsCurrentUser gets a token from GetConsoleUserToken and turns it into a
 * primary token with DuplicateTokenEx. It then builds the user's environment block and calls
 * CreateProcessAsUser on the interactive desktop. The constants and structs follow the Win32
 * values and layouts these P/Invoke calls expect. Every handle and the environment block are
 * released in a finally block whether the launch succeeds or throws, so the caller receives only
 * the process id.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ObriTo.Common
{
    /// <summary>
    /// Starts a program in the session of the user who is logged on at the console, with that
    /// user's token. Used when a plain Process.Start of the viewer fails, for example when this
    /// program runs under another account than the desktop user.
    /// </summary>
    public static class ImpersonationUtils
    {
        /// <summary>
        /// These access rights are requested when the token is opened from a shell process. They
        /// let the token be duplicated into a primary token and then used by CreateProcessAsUser.
        /// </summary>
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
        private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
        private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
        /// <summary>
        /// This asks DuplicateTokenEx for whatever access the source token allows.
        /// </summary>
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        /// <summary>
        /// This flag is set only when an environment block was built. The block from
        /// CreateEnvironmentBlock is Unicode, and CreateProcessAsUser would otherwise read it as
        /// ANSI.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
        /// <summary>
        /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
        /// console, for example during a session switch.
        /// </summary>
        private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
        /// <summary>
        /// These are the impersonation level and token type for DuplicateTokenEx.
        /// CreateProcessAsUser needs a primary token, not an impersonation token.
        /// </summary>
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        /// <summary>
        /// This layout uses Unicode so the string fields marshal as wide strings, matching the
        /// Unicode CreateProcessAsUser declared below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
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

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// SetLastError is set so that Marshal.GetLastWin32Error reports why the call failed.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo,
            out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Runs commandLine (which starts with the program name) as the console user and returns
        /// the new process id. exeName is looked up in the install folder, which is also the
        /// working folder. Throws a Win32Exception when no user token can be had or the start
        /// fails.
        /// </summary>
        public static int LaunchAsCurrentUser(string commandLine, string exeName)
        {
            // When no install path is set, this falls back to the running assembly's folder. The
            // same folder becomes the child's working folder.
            string folder = string.IsNullOrEmpty(App.InstallPath) ? AppDomain.CurrentDomain.BaseDirectory : App.InstallPath;
            string applicationPath = Path.Combine(folder, exeName);

            IntPtr userToken = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            PROCESS_INFORMATION processInfo = new PROCESS_INFORMATION();
            try
            {
                // All handles start as zero, so the finally block releases only what was actually
                // obtained, even if GetConsoleUserToken throws.
                userToken = GetConsoleUserToken();
                if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }
                // If the environment block fails, the launch still goes ahead with zero, and the
                // child then inherits this process's environment instead of the user's.
                if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                {
                    environment = IntPtr.Zero;
                }

                STARTUPINFO startupInfo = new STARTUPINFO();
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // This targets the interactive window station and desktop, so the child's windows
                // appear on the user's screen.
                startupInfo.lpDesktop = @"winsta0\default";

                uint flags = NORMAL_PRIORITY_CLASS | (environment != IntPtr.Zero ? CREATE_UNICODE_ENVIRONMENT : 0);
                // applicationPath picks the executable, while commandLine is passed whole, so its
                // first word is what the child sees as its program name. No handles are inherited.
                if (!CreateProcessAsUser(primaryToken, applicationPath, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    flags, environment, folder, ref startupInfo, out processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed for " + applicationPath);
                }
                // Both process handles are closed in the finally block, so only the id reaches the
                // caller.
                return processInfo.dwProcessId;
            }
            finally
            {
                if (processInfo.hThread != IntPtr.Zero)
                {
                    CloseHandle(processInfo.hThread);
                }
                if (processInfo.hProcess != IntPtr.Zero)
                {
                    CloseHandle(processInfo.hProcess);
                }
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                if (primaryToken != IntPtr.Zero)
                {
                    CloseHandle(primaryToken);
                }
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }
        }

        /// <summary>
        /// The token of the console session's user: asked from the terminal services when this
        /// program may do so (it runs as a service account), otherwise taken from that session's
        /// shell process.
        /// </summary>
        private static IntPtr GetConsoleUserToken()
        {
            // The console session is the one attached to the physical screen and keyboard, which
            // may not be the session this program runs in.
            uint sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == INVALID_SESSION_ID)
            {
                throw new Win32Exception("No user is logged on at the console");
            }
            IntPtr token;
            // This call succeeds only for a caller running as LocalSystem. For an ordinary account
            // it fails, and the shell-process route below is tried instead.
            if (WTSQueryUserToken(sessionId, out token))
            {
                return token;
            }
            // The first error is saved before the loop, because later calls would overwrite it. It
            // is the error reported if no shell matches.
            int lastError = Marshal.GetLastWin32Error();
            foreach (Process shell in Process.GetProcessesByName("explorer"))
            {
                try
                {
                    // The first explorer process in the console session whose token can be opened
                    // is used. Processes that exit or refuse access during the check throw and are
                    // skipped.
                    if (shell.SessionId == sessionId &&
                        OpenProcessToken(shell.Handle, TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID, out token))
                    {
                        return token;
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Each Process object is disposed, whether or not it matched, once its token
                    // has been opened.
                    shell.Dispose();
                }
            }
            throw new Win32Exception(lastError, "No token for the console user");
        }
    }
}
