/*
 * Runs one script through Phone.exe under mono and keeps the result for assertions. Play gives
 * each run a new registry folder. The constructor makes a second folder for the script, working
 * directory and HOME, and points MONO_REGISTRY_PATH at the registry folder. It then collects
 * standard output and the exit code, and reads the log file if one was written. SettingsTests
 * calls the constructor directly to share its registry folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Touch_InCall_Screen_Tweak.Tests
{
    // Plays a script on the phone stand-in (bin/Phone.exe) in a folder of its own, with its own
    // registry and home, and keeps what the phone printed and the in-call program's log.
    class PhoneRun
    {
        /// <summary>
        /// Four levels up from the folder holding the test assembly.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));

        public const string SettingsKey = @"HKLM\Software\Fenlano\Touch_Incall_Screen_Tweak";

        public string Output;
        /// <summary>
        /// Stays empty when no log file was written, so Contains checks on it then fail.
        /// </summary>
        public string Log = "";
        public int ExitCode;

        public static PhoneRun Play(params string[] script)
        {
            // A new registry folder per run keeps settings from one test out of the next.
            return new PhoneRun(NewFolder(), script);
        }

        public PhoneRun(string registry, string[] script)
        {
            string folder = NewFolder();
            File.WriteAllLines(Path.Combine(folder, "script.txt"), script);

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "Phone.exe") + "\" script.txt");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            start.EnvironmentVariables["HOME"] = folder;

            using (Process phone = Process.Start(start))
            {
                // Output is read to the end before WaitForExit so a full pipe cannot stall the
                // child while the test waits on it.
                Output = phone.StandardOutput.ReadToEnd();
                phone.WaitForExit();
                ExitCode = phone.ExitCode;
            }

            string logFile = Path.Combine(folder, @"\Touch_InCall_Screen_Tweak.txt");

            if (File.Exists(logFile))
            {
                Log = File.ReadAllText(logFile);
            }
        }

        public static string NewFolder()
        {
            // A GUID in "N" format, 32 hex digits without dashes, gives a new name on every call.
            string folder = Path.Combine(Path.GetTempPath(), "phone-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
