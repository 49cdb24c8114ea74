/*
 * Stand-in for the phone's own system around the in-call program: Phone.exe SCRIPT (or commands on
 * standard input) sets up the calls, the sensors, the user's keys and the running programs, then
 * starts Touch_InCall_Screen_Tweak.exe inside this process, since Mono's registry is per process,
 * and plays the rest of the script while it runs. The phone's libraries are libphone.so (phone.c),
 * which prints what the in-call program does to the phone. After the last command it waits a few
 * seconds for the in-call program to end, and exits 1 if it has not.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace PhoneStandIn
{
    static class Phone
    {
        delegate void SpeakerHandler(int on);

        [DllImport("libphone.so")]
        static extern void phone_set_speaker_handler(SpeakerHandler handler);

        [DllImport("libphone.so")]
        static extern void phone_speaker(int on);

        [DllImport("libphone.so")]
        static extern void phone_screen(int on);

        [DllImport("libphone.so")]
        static extern void phone_tilt(int x, int y, int z);

        [DllImport("libphone.so")]
        static extern void phone_light(int value);

        [DllImport("libphone.so")]
        static extern void phone_mains(int on);

        [DllImport("libphone.so")]
        static extern void phone_process(string name, string caption, int id);

        // Kept in a field so that the delegate the native library calls is never collected.
        static readonly SpeakerHandler _speakerHandler = MirrorSpeaker;

        static Thread _inCallProgram;

        static int Main(string[] args)
        {
            TextReader script = (args.Length > 0 ? File.OpenText(args[0]) : Console.In);
            string line;

            phone_set_speaker_handler(_speakerHandler);
            phone_speaker(0);

            while ((line = script.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (words.Length > 0)
                {
                    Play(words);
                }
            }

            if (_inCallProgram != null && !_inCallProgram.Join(5000))
            {
                Console.WriteLine("the in-call program has not ended");

                return 1;
            }

            return 0;
        }

        static void Play(string[] words)
        {
            switch (words[0])
            {
                case "call":
                    int status = 0;

                    foreach (string state in words)
                    {
                        status |= (state == "talking" ? 0x20000000 : state == "dialling" ? 0x00020000 : state == "incoming" ? 0x00010000 : 0);
                    }

                    SetValue(@"HKLM\System\State\Phone", "Active Call Count", (status & 0x00020000) != 0 ? 1 : 0);
                    SetValue(@"HKLM\System\State\Phone", "Status", status);
                    break;
                case "tilt":
                    phone_tilt(int.Parse(words[1]), int.Parse(words[2]), int.Parse(words[3]));
                    break;
                case "light":
                    phone_light(int.Parse(words[1]));
                    break;
                case "screen":
                    phone_screen(words[1] == "on" ? 1 : 0);
                    break;
                case "speaker":
                    phone_speaker(words[1] == "on" ? 1 : 0);
                    break;
                case "power":
                    phone_mains(words[1] == "mains" ? 1 : 0);
                    break;
                case "process":
                    phone_process(words[1], words.Length > 2 ? String.Join(" ", words, 2, words.Length - 2) : null, 0);
                    break;
                case "set":
                    int number;
                    string value = String.Join(" ", words, 3, words.Length - 3);

                    SetValue(words[1], words[2], int.TryParse(value, out number) ? (object)number : value);
                    break;
                case "get":
                    Console.WriteLine("{0} = {1}", words[2], OpenKey(words[1]).GetValue(words[2]));
                    break;
                case "start":
                    Start();
                    break;
                case "wait":
                    Thread.Sleep(int.Parse(words[1]));
                    break;
                default:
                    throw new ArgumentException("Unknown command: " + words[0]);
            }
        }

        // Runs the in-call program's entry point on a thread of this process, with the program
        // itself in the process list under this process's id, as the phone starts it for a call.
        static void Start()
        {
            Assembly inCallProgram = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Touch_InCall_Screen_Tweak.exe"));

            phone_process("Touch_InCall_Screen_Tweak.exe", null, System.Diagnostics.Process.GetCurrentProcess().Id);

            _inCallProgram = new Thread(delegate () { inCallProgram.EntryPoint.Invoke(null, null); });
            _inCallProgram.IsBackground = true;
            _inCallProgram.Start();
        }

        // The phone mirrors the speakerphone into the registry before setSpeaker returns.
        static void MirrorSpeaker(int on)
        {
            SetValue(@"HKLM\System\State\Hardware", "Speaker", on);
        }

        // KEY is HKLM\… or HKCU\…; the key is kept open, so the in-call program shares its values.
        static RegistryKey OpenKey(string key)
        {
            RegistryKey root = (key.StartsWith(@"HKCU\") ? Registry.CurrentUser : Registry.LocalMachine);

            return root.CreateSubKey(key.Substring(5));
        }

        static void SetValue(string key, string name, object value)
        {
            OpenKey(key).SetValue(name, value);
        }
    }
}
