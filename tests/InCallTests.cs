/*
 * Drives the in-call program through scripted phone runs and checks what it prints and logs. Each
 * test builds a list of script lines and hands it to PhoneRun.Play. The lines cover registry
 * settings, call state, tilt readings, light level, running processes, "start" and waits. The
 * tests then compare the printed actions (screen, speaker, keys, foreground, started programs) and
 * the log text with what they expect. Most runs end with "call none" so the program finishes and
 * prints the end-of-call lines held in CallEnd, and every run gets fresh folders, so nothing
 * carries from one run to the next.
 */
using System;
using Xunit;

namespace Touch_InCall_Screen_Tweak.Tests
{
    public class InCallTests
    {
        /// <summary>
        /// Turning the Log setting on makes the program write the log that run.Log reads; tests
        /// that check only Output leave this line out.
        /// </summary>
        const string Log = "set " + PhoneRun.SettingsKey + " Log 1";
        /// <summary>
        /// Prefix for a setting line; callers append the value name and its value, as in Set +
        /// "AlwaysOn 1".
        /// </summary>
        const string Set = "set " + PhoneRun.SettingsKey + " ";
        /// <summary>
        /// Puts the phone in the Bluetooth state used by the FaceDown, SwitchOffForBluetooth and
        /// SwitchOffAfterBluetooth cases.
        /// </summary>
        const string Bluetooth = @"set HKLM\System\State\Hardware Bluetooth 16";
        /// <summary>
        /// The three tilt readings the tests use for the phone held in the hand, at the ear and
        /// lying face down.
        /// </summary>
        const string InHand = "tilt 0 500 -800";
        const string AtEar = "tilt 200 300 100";
        const string FaceDown = "tilt 0 0 1000";
        /// <summary>
        /// What the program prints when a call ends under default settings: the speaker goes off,
        /// then the screen comes back on.
        /// </summary>
        const string CallEnd = "speaker off\nscreen on\n";

        // The settings, a talking call with the phone at the ear in the dark, the script's own lines,
        // then the end of the call.
        static PhoneRun AtEarInTheDark(string[] settings, params string[] lines)
        {
            // Eight extra slots: the six fixed lines plus "call none" and "wait 500". With one
            // setting and three lines the array has 12 entries: the setting at 0, fixed lines at 1
            // to 6, lines at 7 to 9, and the end at 10 and 11.
            string[] script = new string[settings.Length + lines.Length + 8];
            settings.CopyTo(script, 0);
            new string[] { Log, "call talking", AtEar, "light 0", "start", "wait 1500" }.CopyTo(script, settings.Length);
            // Offset settings.Length + 6 places the caller's lines right after "wait 1500", so
            // they act only once the screen has gone off.
            lines.CopyTo(script, settings.Length + 6);
            script[script.Length - 2] = "call none";
            script[script.Length - 1] = "wait 500";
            return PhoneRun.Play(script);
        }

        [Fact]
        public void TalkingOrDialledCallRunsUntilTheCallEnds()
        {
            // Both call states must keep the program running, and each pass plays a fresh run.
            foreach (string call in new string[] { "call talking", "call dialling" })
            {
                PhoneRun run = PhoneRun.Play(Log, call, InHand, "start", "wait 1500", "call none");

                Assert.Equal(0, run.ExitCode);
                Assert.Equal(CallEnd, run.Output);
                // The start and end markers in the log show a whole call was handled rather than
                // an early exit.
                Assert.Contains("Start (v", run.Log);
                Assert.Contains("End ----", run.Log);
            }
        }

        [Fact]
        public void WithoutACallTheProgramEndsAtOnce()
        {
            // No wait or end line: with no call the program must stop by itself, printing nothing
            // and logging no start marker.
            PhoneRun run = PhoneRun.Play(Log, "call none", InHand, "start");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", run.Output);
            Assert.Contains("Instance not found", run.Log);
            Assert.DoesNotContain("Start (v", run.Log);
        }

        [Fact]
        public void AnotherRunningCopyEndsTheProgram()
        {
            // A process line naming the program's own executable makes it see another running
            // copy, so it quits before touching the screen even at the ear in the dark.
            PhoneRun run = PhoneRun.Play(Log, "process Touch_InCall_Screen_Tweak.exe", "call talking", AtEar, "light 0", "start", "wait 1500");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", run.Output);
            Assert.Contains("Instance found - exiting", run.Log);
        }

        [Fact]
        public void AtTheEarTheScreenGoesOffOnlyInTheDark()
        {
            // Same tilt in both runs; only the light differs. At 100 the screen stays on, at 0 it
            // goes off, as the logged orientations show.
            PhoneRun light = PhoneRun.Play(Log, "call talking", AtEar, "light 100", "start", "wait 1500", "call none");
            PhoneRun dark = AtEarInTheDark(new string[0]);

            Assert.Contains("Phone orientation = AgainstEarInLight", light.Log);
            Assert.Equal(CallEnd, light.Output);
            Assert.Contains("Phone orientation = AgainstEarInDark", dark.Log);
            Assert.Equal("screen off\n" + CallEnd, dark.Output);
        }

        [Fact]
        public void InTheHandALockedPhoneIsUnlockedUnlessDontUnlock()
        {
            // Both runs set Lock to 2 and move to the hand in light; only the run without
            // DontUnlock presses the two keys after the screen comes back on.
            PhoneRun unlock = AtEarInTheDark(new string[0], @"set HKLM\System\State Lock 2", InHand, "light 100", "wait 800");
            PhoneRun dontUnlock = AtEarInTheDark(new string[] { Set + "DontUnlock 1" }, @"set HKLM\System\State Lock 2", InHand, "light 100", "wait 800");

            // StartsWith, because more output follows the key presses before the call ends.
            Assert.StartsWith("screen off\nscreen on\nkey 0x70\nkey 0x6A\n", unlock.Output);
            Assert.Equal("screen off\nscreen on\n" + CallEnd, dontUnlock.Output);
        }

        [Fact]
        public void InTheHandThePhoneProgramIsShownOrStarted()
        {
            // With the Phone process listed, the program brings it to the foreground, and
            // AutoPressLSoftKey adds a key press. Going back to the ear turns the screen off again
            // before the next hand move repeats the screen on and foreground lines.
            PhoneRun shown = AtEarInTheDark(new string[] { Set + "ShowPhoneAtScreenOn 1", Set + "AutoPressLSoftKey 1" }, "process cprog.exe Phone", InHand, "wait 800", AtEar, "wait 800");
            // Without a Phone process in the list, the program is started instead of brought
            // forward.
            PhoneRun started = AtEarInTheDark(new string[] { Set + "ShowPhoneAtScreenOn 1" }, InHand, "wait 800");

            Assert.StartsWith("screen off\nscreen on\nforeground Phone\nkey 0x70\nscreen off\nspeaker off\nscreen on\nforeground Phone\n", shown.Output);
            Assert.StartsWith("screen off\nscreen on\nstarted cprog.exe\n", started.Output);
        }

        [Fact]
        public void InTheHandTheSpeakerphoneIsSwitchedAsSet()
        {
            PhoneRun on = PhoneRun.Play(Set + "SwitchSpeakerPhoneOn 1", "call talking", InHand, "start", "wait 1500", "call none");
            // SpeakerphoneOnFaceDown turns the speaker on face down; SwitchSpeakerPhoneOff turns
            // it off again once the phone is in the hand.
            PhoneRun off = PhoneRun.Play(Set + "SpeakerphoneOnFaceDown 1", Set + "SwitchSpeakerPhoneOff 1", "call talking", FaceDown, "start", "wait 1500", InHand, "wait 800", "call none");

            Assert.Equal("speaker on\n" + CallEnd, on.Output);
            Assert.Equal("screen off\nspeaker on\nscreen on\nspeaker off\n" + CallEnd, off.Output);
        }

        [Fact]
        public void FaceDownTheScreenGoesOffAndTheSpeakerphoneOnUnlessBluetooth()
        {
            // With no settings at all the face-down speaker switch still happens, so it is on by
            // default; the Bluetooth line removes only the speaker step.
            PhoneRun noSettings = PhoneRun.Play("call talking", FaceDown, "start", "wait 1500", "call none");
            PhoneRun bluetooth = PhoneRun.Play(Bluetooth, "call talking", FaceDown, "start", "wait 1500", "call none");

            Assert.Equal("screen off\nspeaker on\n" + CallEnd, noSettings.Output);
            Assert.Equal("screen off\n" + CallEnd, bluetooth.Output);
        }

        [Fact]
        public void AlwaysOnModesKeepTheScreenOnAtTheEar()
        {
            // Three routes to the AlwaysOn behaviour: the setting itself, KeepOnIfPowered with
            // mains power, and a running custom overriding application whose name differs from the
            // setting only in case.
            foreach (string[] mode in new string[][] { new string[] { Set + "AlwaysOn 1" }, new string[] { Set + "KeepOnIfPowered 1", "power mains" }, new string[] { Set + "OverridingApplicationsCustom Navigator.exe", "process navigator.exe" } })
            {
                // A one-entry mode fills the second slot with an empty line so every pass keeps
                // the same script shape. The screen starts off, so the expected "screen on" comes
                // from the program.
                PhoneRun run = PhoneRun.Play(Log, mode[0], mode.Length > 1 ? mode[1] : "", "call talking", AtEar, "light 0", "screen off", "start", "wait 1500", "call none");

                Assert.Contains("Behaviour Mode = AlwaysOn", run.Log);
                Assert.Equal("screen on\n" + CallEnd, run.Output);
            }
        }

        [Fact]
        public void SwitchOffForBluetoothKeepsTheScreenOffInTheHand()
        {
            // With Bluetooth and SwitchOffForBluetooth the screen goes off even in the hand, where
            // it otherwise stays on.
            PhoneRun run = PhoneRun.Play(Set + "SwitchOffForBluetooth 1", Bluetooth, "call talking", InHand, "start", "wait 1500", "call none");

            Assert.Equal("screen off\n" + CallEnd, run.Output);
        }

        [Fact]
        public void UserScreenChangeOverridesUntilTheScreenMatchesAgain()
        {
            // Turning the screen on at the ear starts an override. Turning it off again matches
            // what the program wants and ends the override, so the later move to the hand in light
            // switches the screen on.
            PhoneRun run = AtEarInTheDark(new string[0], "screen on", "wait 800", "screen off", "wait 800", InHand, "light 100", "wait 800");

            Assert.Contains("going into screen override mode", run.Log);
            Assert.Contains("resuming from overridden mode", run.Log);
            Assert.Equal("screen off\nscreen on\n" + CallEnd, run.Output);
        }

        [Fact]
        public void IgnoreFirstScreenOffSwitchesTheScreenBack()
        {
            // The single user "screen off" counts as a first occurrence and is undone with "screen
            // on" instead of starting an override.
            PhoneRun run = PhoneRun.Play(Log, Set + "IgnoreFirstScreenOff 1", "call talking", InHand, "start", "wait 1500", "screen off", "wait 800", "call none");

            Assert.Contains("ignoring as is first occurence", run.Log);
            Assert.Equal("screen on\n" + CallEnd, run.Output);
        }

        [Fact]
        public void ScreenLitByAnIncomingCallIsNoOverride()
        {
            // A screen lit during an incoming call is not taken as the user's choice, so the
            // program turns it off again, giving the second "screen off".
            PhoneRun run = AtEarInTheDark(new string[0], "call talking incoming", "screen on", "wait 800");

            Assert.Contains("switched on by incoming call", run.Log);
            Assert.Equal("screen off\nscreen off\n" + CallEnd, run.Output);
        }

        [Fact]
        public void UserSpeakerphoneKeyOverrides()
        {
            // Pressing the speaker key in the hand starts an override, so the later move to the
            // ear in the dark prints nothing before the call ends.
            PhoneRun run = PhoneRun.Play(Log, "call talking", InHand, "start", "wait 1500", "speaker on", "wait 800", AtEar, "light 0", "wait 800", "call none");

            Assert.Contains("entering overridden mode", run.Log);
            Assert.Equal(CallEnd, run.Output);
        }

        [Fact]
        public void AfterABluetoothCallSwitchOffAfterBluetoothKeepsTheScreenOff()
        {
            // The expected output ends with the screen off instead of on, so CallEnd does not fit
            // here.
            PhoneRun run = PhoneRun.Play(Set + "SwitchOffAfterBluetooth 1", Bluetooth, "call talking", InHand, "start", "wait 1500", "call none");

            Assert.Equal("speaker off\nscreen off\n", run.Output);
        }

        [Fact]
        public void DisableAutoLockTurnsAutoLockOffForTheCall()
        {
            const string AutoLock = @"HKCU\ControlPanel\Backlight AutoDeviceLockEnable";
            // Auto lock is on before the call; the get inside the call sees 0, and the get after
            // the call and a wait sees 1 again.
            PhoneRun run = PhoneRun.Play(Set + "DisableAutoLock 1", "set " + AutoLock + " 1", "call talking", InHand, "start", "wait 1500", "get " + AutoLock, "call none", "wait 800", "get " + AutoLock);

            Assert.Equal("AutoDeviceLockEnable = 0\n" + CallEnd + "AutoDeviceLockEnable = 1\n", run.Output);
        }

        [Fact]
        public void CalibrationRangesDecideWhereTheEarIs()
        {
            // Twelve calibration lines (six axes, an upper and a lower bound each) followed by the
            // six call lines.
            string[] script = new string[18];
            string[] ends = new string[] { "Left_X", "Left_Y", "Left_Z", "Right_X", "Right_Y", "Right_Z" };

            for (int index = 0; index < ends.Length; index++)
            {
                // Entry index*2 holds the upper bound and index*2+1 the lower; for Left_Z, index
                // 2, these are entries 4 and 5.
                script[index * 2] = @"set HKLM\Software\HTC\HTCAPM\Phone " + ends[index] + "_UpperBound 50";
                script[index * 2 + 1] = @"set HKLM\Software\HTC\HTCAPM\Phone " + ends[index] + "_LowerBound -50";
            }

            new string[] { "call talking", "tilt 0 0 0", "light 0", "start", "wait 1500", "call none" }.CopyTo(script, 12);
            // The first run plays only the six call lines, without bounds, and the flat tilt 0 0 0
            // leaves the screen on. The second adds the bounds of -50 to 50, and the same tilt
            // turns the screen off in the dark.
            Assert.Equal(CallEnd, PhoneRun.Play(script[12], script[13], script[14], script[15], script[16], script[17]).Output);
            Assert.Equal("screen off\n" + CallEnd, PhoneRun.Play(script).Output);
        }

        [Fact]
        public void AnUnexpectedErrorIsLoggedEvenWithoutLog()
        {
            // A lone "start", with no call state and no Log setting, must still write the error to
            // the log.
            PhoneRun run = PhoneRun.Play("start");

            Assert.Contains("An unexpected error has occured : System.NullReferenceException", run.Log);
        }
    }

    public class OverrideTimeoutTests
    {
        [Fact]
        public void ScreenOverrideEndsAfterOverrideTimeout()
        {
            // With OverrideTimeout at 1, the user's "screen on" starts an override. After the two
            // waits, totalling 62000 ms, the second "screen off" shows the program has taken the
            // screen back.
            PhoneRun run = PhoneRun.Play("set " + PhoneRun.SettingsKey + " OverrideTimeout 1", "call talking", "tilt 200 300 100", "light 0", "start", "wait 1500", "screen on", "wait 30000", "wait 32000", "call none");

            Assert.Equal("screen off\nscreen off\nspeaker off\nscreen on\n", run.Output);
        }
    }
}
