using System;
using System.Diagnostics;
using System.IO;

namespace Dalvato.Go.Common.Helpers
{
    public enum SynchronousPolicy
    {
        Synchronous,
        Asynchronous
    }

    public static class ProcessAsUser
    {
        public class ExecutionResult
        {
            public bool HasBeenLaunched { get; init; }

            /// <summary>
            /// Set only when the process has been waited for.
            /// </summary>
            public int? ExitCode { get; init; }
        }

        /// <summary>
        /// Starts the program and, with the synchronous policy, waits for it to exit.
        /// </summary>
        public static ExecutionResult ExecuteExternal(SynchronousPolicy policy, string fileName, string arguments, bool useShellExecute, bool showWindow)
        {
            // A program given by its path is started from its full path; a bare name is looked up as usual.
            var process = Process.Start(new ProcessStartInfo(File.Exists(fileName) ? Path.GetFullPath(fileName) : fileName, arguments ?? string.Empty)
            {
                UseShellExecute = useShellExecute,
                CreateNoWindow = !showWindow,
                WindowStyle = showWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
            });

            if (process == null || policy == SynchronousPolicy.Asynchronous)
            {
                return new ExecutionResult { HasBeenLaunched = process != null };
            }

            process.WaitForExit();
            return new ExecutionResult { HasBeenLaunched = true, ExitCode = process.ExitCode };
        }

        /// <summary>
        /// Runs the command line through the command processor and returns its exit code; null when it
        /// could not start.
        /// </summary>
        public static int? RunCommand(string command)
        {
            try
            {
                return ExecuteExternal(SynchronousPolicy.Synchronous, "cmd.exe", "/c " + command, false, false).ExitCode;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
