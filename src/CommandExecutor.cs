/*
 * Runs a command line through cmd.exe or PowerShell as a hidden child process. It returns the
 * trimmed standard output, trimmed standard error and exit code in a ProcessResponse. Both public
 * methods only build the interpreter's argument string and share one private launcher.
 */
using System;
using System.Diagnostics;
using Tulpep.Boardgent.Utils.Entities;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tulpep.Boardgent.Utils
{
    public class CommandExecutor
    {
        /// <summary>
        /// Blocks the caller until the child program has ended.
        /// </summary>
        private ProcessResponse StartProcess(string fileName, string args)
        {
            using (var process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = args;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Both pipes are drained while the program runs, so a full pipe cannot block it.
                var stdError = process.StandardError.ReadToEndAsync();
                var stdOutput = process.StandardOutput.ReadToEnd();
                // ExitCode can only be read once the process has exited, so this wait must come
                // before the result is built.
                process.WaitForExit();

                var result = new ProcessResponse
                {
                    StdOutput = stdOutput.Trim(),
                    StdError = stdError.Result.Trim(),
                    ExitCode = process.ExitCode
                };
                return result;
            }
        }

        /// <summary>
        /// /d skips cmd's AutoRun commands. With /s, cmd strips the outer pair of quotes added here
        /// and runs the rest unchanged: echo "a b" becomes /d /s /c "echo "a b"", which runs echo
        /// "a b".
        /// </summary>
        public ProcessResponse ExecuteCommand(string command)
        {
            // https://ss64.com/nt/syntax-args.html
            return StartProcess(@"cmd.exe", @"/d /s /c " + "\"" + command + "\"");
        }
       public ProcessResponse ExecutePowershellCommand(string command)
       {
            // The command is placed between double quotes with no escaping of its contents.
            // -NoProfile keeps profile scripts from loading.
            return StartProcess(@"powershell.exe", "-NoLogo -NoProfile -NonInteractive" + " -Command " + "\"" + command + "\"");
        }
    }
}
