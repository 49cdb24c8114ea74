/*
 * Tests the settings window (ConfigForm) in this process and the path from what it saves to what
 * the in-call program reads. The static constructor points MONO_REGISTRY_PATH at one folder for
 * the class before any test touches Registry. OpenForm clears the settings key, writes the wanted
 * values, and opens a form that reads them. The save test then hands the same folder to a
 * PhoneRun, so the phone sees the saved settings.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Touch_InCall_Screen_Tweak.Tests
{
    // The settings program's window in this process, on a registry folder of this class's own that
    // the phone program then reads too.
    public class SettingsTests
    {
        /// <summary>
        /// Same path as PhoneRun.SettingsKey without the HKLM part, since it is opened through
        /// Registry.LocalMachine.
        /// </summary>
        const string SettingsKey = @"Software\Fenlano\Touch_Incall_Screen_Tweak";

        static readonly string RegistryFolder = PhoneRun.NewFolder();

        static SettingsTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
        }

        static ConfigForm OpenForm(params object[] saved)
        {
            // false means no error when the key is absent, so the first call works on an empty
            // folder.
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);

            // With no values the key stays missing, so the form shows its defaults.
            if (saved.Length > 0)
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(SettingsKey);

                // Name/value pairs: ("AlwaysOn", 1, ...) writes AlwaysOn = 1; an odd count would
                // index past the end.
                for (int index = 0; index < saved.Length; index += 2)
                {
                    key.SetValue((string)saved[index], saved[index + 1]);
                }

                key.Close();
            }

            return new ConfigForm();
        }

        [Fact]
        public void TheWindowShowsTheSavedValuesOrTheDefaults()
        {
            ConfigForm saved = OpenForm("AlwaysOn", 1, "SpeakerphoneOnFaceDown", 0, "OverrideTimeout", 5, "OverridingApplicationsCustom", "navigator.exe");
            ConfigForm defaults = OpenForm();

            Assert.Equal("Touch InCall Screen Tweak", saved.Text);
            Assert.Equal("Always keep the screen on", saved.Controls["AlwaysOn"].Text);
            Assert.True(((CheckBox)saved.Controls["AlwaysOn"]).Checked);
            Assert.False(((CheckBox)saved.Controls["SpeakerphoneOnFaceDown"]).Checked);
            Assert.Equal(5, ((NumericUpDown)saved.Controls["OverrideTimeout"]).Value);
            Assert.Equal("navigator.exe", saved.Controls["OverridingApplicationsCustom"].Text);
            // Saved values without OverridingApplications leave that box empty, while a missing
            // key gives the default list checked below.
            Assert.Equal("", saved.Controls["OverridingApplications"].Text);
            Assert.True(((CheckBox)defaults.Controls["SpeakerphoneOnFaceDown"]).Checked);
            Assert.Equal("tomtom navigator.exe", defaults.Controls["OverridingApplications"].Text);
        }

        [Fact]
        public void SaveWritesEveryValueAndTheNextCallUsesThem()
        {
            // Closing without Save must write nothing, so the key is still missing afterwards.
            ConfigForm closed = OpenForm();
            ((CheckBox)closed.Controls["AlwaysOn"]).Checked = true;
            closed.Close();
            Assert.Null(Registry.LocalMachine.OpenSubKey(SettingsKey));

            ConfigForm form = OpenForm();
            ((CheckBox)form.Controls["AlwaysOn"]).Checked = true;
            ((CheckBox)form.Controls["Log"]).Checked = true;
            ((NumericUpDown)form.Controls["UnlockKeyDelay"]).Value = 300;
            // Shown first, because PerformClick only clicks a button that can be selected, which
            // needs it visible.
            form.Show();
            ((Button)form.Controls["Save"]).PerformClick();

            RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey);
            // Save writes all 18 values, including untouched ones such as IgnoreLightSensor as 0
            // and the default application list, and disposes the form.
            Assert.Equal(18, key.GetValueNames().Length);
            Assert.Equal(1, key.GetValue("AlwaysOn"));
            Assert.Equal(0, key.GetValue("IgnoreLightSensor"));
            Assert.Equal(300, key.GetValue("UnlockKeyDelay"));
            Assert.Equal("tomtom navigator.exe", key.GetValue("OverridingApplications"));
            Assert.True(form.IsDisposed);
            key.Close();

            // Same registry folder, so the phone reads what Save wrote; the checked Log box makes
            // it log, and AlwaysOn keeps the screen from going off at the ear in the dark.
            PhoneRun run = new PhoneRun(RegistryFolder, new string[] { "call talking", "tilt 200 300 100", "light 0", "start", "wait 1500", "call none" });

            Assert.Contains("AlwaysOn:True", run.Log);
            Assert.Equal("speaker off\nscreen on\n", run.Output);
        }
    }
}
