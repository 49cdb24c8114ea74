using Xunit;

namespace Touch_InCall_Screen_Tweak.Tests
{
    public class InCallTests
    {
        const string Log = "set " + PhoneRun.SettingsKey + " Log 1";
        const string InHand = "tilt 0 500 -800";
        const string AtEar = "tilt 200 300 100";

        [Fact]
        public void TalkingOrDialledCallRunsUntilTheCallEnds()
        {
            foreach (string call in new string[] { "call talking", "call dialling" })
            {
                PhoneRun run = PhoneRun.Play(Log, call, InHand, "start", "wait 1000", "call none");

                Assert.Equal(0, run.ExitCode);
                Assert.Equal("speaker off\nscreen on\n", run.Output);
                Assert.Contains("Start (v", run.Log);
                Assert.Contains("End ----", run.Log);
            }
        }

        [Fact]
        public void WithoutACallTheProgramEndsAtOnce()
        {
            PhoneRun run = PhoneRun.Play(Log, InHand, "start");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", run.Output);
            Assert.DoesNotContain("Start (v", run.Log);
        }

        [Fact]
        public void AnotherRunningCopyEndsTheProgram()
        {
            PhoneRun run = PhoneRun.Play(Log, "process Touch_InCall_Screen_Tweak.exe", "call talking", "start", "wait 1000", AtEar, "light 0", "wait 1000");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("", run.Output);
            Assert.Contains("Instance found - exiting", run.Log);
        }

        [Fact]
        public void AtTheEarTheScreenGoesOffOnlyInTheDark()
        {
            PhoneRun light = PhoneRun.Play(Log, "call talking", AtEar, "light 100", "start", "wait 1000", "call none");
            PhoneRun dark = PhoneRun.Play(Log, "call talking", AtEar, "light 0", "start", "wait 1000", "call none");

            Assert.Contains("Phone orientation = AgainstEarInLight", light.Log);
            Assert.Equal("speaker off\nscreen on\n", light.Output);
            Assert.Contains("Phone orientation = AgainstEarInDark", dark.Log);
            Assert.StartsWith("screen off\n", dark.Output);
        }
    }
}
