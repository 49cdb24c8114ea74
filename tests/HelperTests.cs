/*
 * Drives the in-call program's Process and UserInterface helpers by reflection and checks what
 * they return and what the phone's library prints. Phone feeds a command to the phone program's
 * Play, and Call invokes a static helper chosen by its argument types. Printed redirects standard
 * output into a temporary file around an action.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Touch_InCall_Screen_Tweak.Tests
{
    // Calls the in-call program's helpers in this process, on the phone stand-in's library that they
    // load from bin/, with the phone's state set through the phone program's own commands.
    public class HelperTests
    {
        static readonly Assembly InCallProgram = Assembly.LoadFrom(Path.Combine(PhoneRun.Bin, "Touch_InCall_Screen_Tweak.exe"));
        static readonly MethodInfo PhonePlay = Assembly.LoadFrom(Path.Combine(PhoneRun.Bin, "Phone.exe")).GetType("PhoneStandIn.Phone").GetMethod("Play", BindingFlags.NonPublic | BindingFlags.Static);

        [DllImport("libc")]
        static extern int open(string path, int flags, int mode);

        [DllImport("libc")]
        static extern int dup(int fd);

        [DllImport("libc")]
        static extern int dup2(int fd, int to);

        [DllImport("libc")]
        static extern int close(int fd);

        static void Phone(string line)
        {
            // Splits on single spaces only, unlike the phone program's own reader, so commands
            // here must not contain doubled spaces.
            PhonePlay.Invoke(null, new object[] { line.Split(' ') });
        }

        static object Call(string type, string method, params object[] arguments)
        {
            // The overload is picked from the arguments' runtime types, so an int argument reaches
            // the Int32 overload of GetProcessName.
            return InCallProgram.GetType("Touch_InCall_Screen_Tweak." + type).GetMethod(method, Type.GetTypeArray(arguments)).Invoke(null, arguments);
        }

        // What the phone's library prints on standard output while the action runs.
        static string Printed(Action action)
        {
            string file = Path.GetTempFileName();
            // Descriptor 1 is duplicated first so that it can be put back; redirecting descriptor
            // 1, not Console.Out, catches what native code writes.
            int saved = dup(1);
            int capture = open(file, 0x241, Convert.ToInt32("644", 8));

            dup2(capture, 1);

            try
            {
                action();
            }
            finally
            {
                dup2(saved, 1);
                close(saved);
                close(capture);
            }

            // The file is read only after descriptor 1 is restored and the capture descriptor
            // closed.
            return File.ReadAllText(file);
        }

        [Fact]
        public void HelperCallsReachThePhone()
        {
            Phone("process mail.exe Inbox");
            Phone("process notes.exe My Notes");

            Assert.Equal("notes", Call("Process", "GetProcessName", ((IntPtr)Call("Process", "GetProcessID", "notes.exe")).ToInt32()));
            Assert.Equal("", Call("Process", "GetProcessName", -1));
            Assert.Equal("ended mail.exe\n", Printed(() => Call("Process", "Kill", "mail.exe")));
            Assert.Equal(IntPtr.Zero, Call("Process", "GetProcessID", "mail.exe"));

            Assert.Equal("foreground My Notes\n", Printed(() => Call("Process", "ActivateProcess", "notes.exe")));
            Assert.Equal("My Notes", Call("UserInterface", "GetActiveWindowTitle"));

            // Integer division comes before the multiply: on a 480 by 640 screen, 65535/480 is
            // 136, giving 3264 for x, and 65535/640 is 102, giving 3264 for y.
            Assert.Equal("tap " + 65535 / Screen.PrimaryScreen.Bounds.Width * 24 + " " + 65535 / Screen.PrimaryScreen.Bounds.Height * 32 + "\n",
                Printed(() => Call("UserInterface", "TapScreen", 24, 32)));
        }

        [Fact]
        public void ProcessNamesMatchIgnoringCaseAndOnlyTheFirstMatchIsEnded()
        {
            Phone("process Calc.exe");
            Phone("process calc.exe");

            // A kill in any letter case is expected to end the first listed Calc.exe, and the
            // second kill then finds only calc.exe.
            Assert.Equal("ended Calc.exe\n", Printed(() => Call("Process", "Kill", "cAlC.eXe")));
            Assert.Equal("ended calc.exe\n", Printed(() => Call("Process", "Kill", "CALC.EXE")));
        }
    }
}
