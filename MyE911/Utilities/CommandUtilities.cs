/*
 * Runs an executable with arguments and returns its whole standard output as text, or an empty
 * string when no command is given or it fails.
 */
using System;
using System.Diagnostics;
using Serilog;

namespace MyE911.Utilities;

/// <summary>
/// Runs operating system commands.
/// </summary>
public class CommandUtilities {
    private static readonly ILogger log = Log.ForContext<CommandUtilities>();

    /// <summary>
    /// Gets output from command and splits arguments
    /// </summary>
    public static string CaptureCommandOutput(params string[] command) {
        string result = "";
        if (command == null || command.Length == 0) {
            return result;
        }
        
        try {
            // The first element is the program and the rest are joined with single spaces, so
            // ("ipconfig", "/all") gives Arguments "/all".
            Process process = new Process {
                StartInfo = new ProcessStartInfo {
                    FileName = command[0],
                    Arguments = string.Join(" ", command, 1, command.Length - 1),
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    UseShellExecute = false
                }
            };
            using (process) {
                process.Start();
                // Output is read to the end before WaitForExit, so a full pipe can't block the
                // child.
                result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        } catch (Exception e) {
            log.Warning($"Failed to execute OS command with exception: {e}");
        }
        return result;
    }
}
