/*
 * The settings window. It edits the values that the in-call program's PopulateSettings reads from
 * HKLM Software\Fenlano\Touch_Incall_Screen_Tweak, each control named after its value: a check box
 * for each flag (saved as 1 or 0), a number box for OverrideTimeout and UnlockKeyDelay and a text
 * box for each list of overriding applications. It opens with the saved values, or with the in-call
 * program's defaults where the key is absent. Save writes them all and closes; closing any other
 * way writes nothing. Its texts come from ConfigForm.resx through ControlLocalizer.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using ResourceLoading;

namespace Touch_InCall_Screen_Tweak
{
    public class ConfigForm : Form
    {
        private const string SettingsKey = @"Software\Fenlano\Touch_Incall_Screen_Tweak";

        #region Controls

        private CheckBox IgnoreFirstScreenOff = new CheckBox();
        private CheckBox IgnoreLightSensor = new CheckBox();
        private CheckBox KeepOnIfPowered = new CheckBox();
        private CheckBox AlwaysOn = new CheckBox();
        private CheckBox SwitchOffForBluetooth = new CheckBox();
        private CheckBox SwitchOffAfterBluetooth = new CheckBox();
        private CheckBox SpeakerphoneOnFaceDown = new CheckBox();
        private CheckBox SwitchSpeakerPhoneOff = new CheckBox();
        private CheckBox SwitchSpeakerPhoneOn = new CheckBox();
        private CheckBox ShowPhoneAtScreenOn = new CheckBox();
        private CheckBox AutoPressLSoftKey = new CheckBox();
        private CheckBox DontUnlock = new CheckBox();
        private CheckBox DisableAutoLock = new CheckBox();
        private CheckBox Log = new CheckBox();
        private Label OverrideTimeoutLabel = new Label();
        private NumericUpDown OverrideTimeout = new NumericUpDown();
        private Label UnlockKeyDelayLabel = new Label();
        private NumericUpDown UnlockKeyDelay = new NumericUpDown();
        private Label OverridingApplicationsLabel = new Label();
        private TextBox OverridingApplications = new TextBox();
        private Label OverridingApplicationsCustomLabel = new Label();
        private TextBox OverridingApplicationsCustom = new TextBox();
        private Button Save = new Button();

        #endregion

        #region Construction

        public ConfigForm()
        {
            int top = 4;

            // Each control takes its field's name and the next line of the window.
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                Control control = (Control)field.GetValue(this);

                control.Name = field.Name;
                control.SetBounds(4, top, 300, control.Height);
                top += control.Height + 2;
                Controls.Add(control);
            }

            OverrideTimeout.Maximum = int.MaxValue;
            UnlockKeyDelay.Maximum = int.MaxValue;
            AutoScroll = true;
            ClientSize = new System.Drawing.Size(320, 400);
            Save.Click += new EventHandler(Save_Click);

            ControlLocalizer.load_resources(this);
            LoadSettings();
        }

        #endregion

        #region Settings

        private void LoadSettings()
        {
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(SettingsKey, false);

            if (regKey == null)
            {
                SpeakerphoneOnFaceDown.Checked = true;
                OverridingApplications.Text = "tomtom navigator.exe";

                return;
            }

            foreach (Control control in Controls)
            {
                if (control is CheckBox)
                {
                    ((CheckBox)control).Checked = (Convert.ToInt32(regKey.GetValue(control.Name, 0)) == 1);
                }
                else if (control is NumericUpDown)
                {
                    ((NumericUpDown)control).Value = Convert.ToInt32(regKey.GetValue(control.Name, 0));
                }
                else if (control is TextBox)
                {
                    control.Text = Convert.ToString(regKey.GetValue(control.Name, String.Empty));
                }
            }

            regKey.Close();
        }

        private void Save_Click(object sender, EventArgs e)
        {
            RegistryKey regKey = Registry.LocalMachine.CreateSubKey(SettingsKey);

            foreach (Control control in Controls)
            {
                if (control is CheckBox)
                {
                    regKey.SetValue(control.Name, ((CheckBox)control).Checked ? 1 : 0);
                }
                else if (control is NumericUpDown)
                {
                    regKey.SetValue(control.Name, (int)((NumericUpDown)control).Value);
                }
                else if (control is TextBox)
                {
                    regKey.SetValue(control.Name, control.Text);
                }
            }

            regKey.Close();
            Close();
        }

        #endregion
    }
}
