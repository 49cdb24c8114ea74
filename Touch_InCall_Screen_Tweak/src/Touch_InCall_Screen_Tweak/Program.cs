/*
 * Runs during a phone call on a Windows CE device and switches the screen and speakerphone
 * according to how the phone is held, judged from accelerometer and light-sensor readings. Main
 * loads settings from the registry and exits if another copy is running or no call is in progress.
 * Otherwise it polls every 200 ms until the registry phone state shows neither talking nor
 * calling. Each pass classifies orientation with GetPhoneState, compares the screen and speaker
 * states it last set with what the device reports, and moves _behaviour between normal, always-on,
 * always-off and two overridden modes. Screen changes go through ScreenOn and ScreenOff, which
 * force system power states and may unlock the device. All diagnostics go through WriteLog, which
 * writes only when logging is enabled.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.IO;
using Sensors;

namespace Touch_InCall_Screen_Tweak
{
	static class Program
	{
		/// <summary>
		/// Orientation classes returned by GetPhoneState. Main acts only on AgainstEarInDark,
		/// InHand and FaceDown, so AgainstEarInLight and Indeterminate leave the screen as it is.
		/// Unknown is only the starting value inside GetPhoneState, because every branch there
		/// overwrites it.
		/// </summary>
		private enum PhoneStates
		{
			Unknown = 0,
			InHand = 1,
			AgainstEarInDark = 2,
			AgainstEarInLight = 3,
			FaceDown = 4,
			Indeterminate = 5
		}

		/// <summary>
		/// Decides what each loop pass does. Normal follows orientation, and AlwaysOn and AlwaysOff
		/// force the screen. The two Overridden modes suspend all automatic changes until the
		/// device again matches what this program last set.
		/// </summary>
		private enum Behaviours
		{
			Normal = 0,
			AlwaysOn = 1,
			OverriddenScreen = 2,
			OverriddenSpeakerphone = 3,
			AlwaysOff = 4
		}

		/// <summary>
		/// Message codes for PowerPolicyNotify. Only PPN_UNATTENDEDMODE is sent: data 1 at start
		/// and 0 when the call ends.
		/// </summary>
		public enum PPN_Message
		{
			PPN_REEVALUATESTATE = 1,
			PPN_POWERCHANGE = 2,
			PPN_SUSPENDKEYPRESSED = 4,
			PPN_SUSPENDKEYRELEASED = 5,
			PPN_APPBUTTONPRESSED = 6,
			PPN_POWERBUTTONPRESSED = 4,
			PPN_UNATTENDEDMODE = 3,
			PPN_OEMBASE = 0x00010000
		}

		/// <summary>
		/// Tri-state used for the screen, speakerphone, lock and Bluetooth headset. Unknown means
		/// the reading failed or gave a value no case handles.
		/// </summary>
		private enum DeviceStates
		{
			Off = 0,
			On = 1,
			Unknown = 2
		}

		private enum LightSensorUsages
		{
			UseSensor = 0,
			IgnoreSensor = 1
		}

		/// <summary>
		/// Result of GetPowerSupplyState. Unknown when GetSystemPowerStatusEx does not return 1.
		/// </summary>
		private enum PowerSupplyStates
		{
			Unknown = 0,
			OnBattery = 1,
			OnPower = 2
		}

		/// <summary>
		/// Flags reported by GetSystemPowerState and requested through SetSystemPowerState.
		/// CheckIdleState treats a state with none of ON, IDLE or PASSWORD set as the sensor having
		/// gone to sleep.
		/// </summary>
		[Flags]
		public enum PowerState
		{
			POWER_STATE_ON = 0x00010000,
			POWER_STATE_OFF = 0x00020000,
			POWER_STATE_CRITICAL = 0x00040000,
			POWER_STATE_BOOT = 0x00080000,
			POWER_STATE_IDLE = 0x00100000,
			POWER_STATE_SUSPEND = 0x00200000,
			POWER_STATE_UNATTENDED = 0x00400000,
			POWER_STATE_RESET = 0x00800000,
			POWER_STATE_USERIDLE = 0x01000000,
			POWER_STATE_PASSWORD = 0x10000000
		}

		/// <summary>
		/// Device power levels filled in by GetDevicePower. GetScreenState counts D0 to D3 as
		/// screen on and D4 as off.
		/// </summary>
		public enum DevicePowerState
		{
			Unspecified = -1,
			D0,
			D1,
			D2,
			D3,
			D4,
			D5
		}

		[Flags]
		public enum PowerRequirement
		{
			POWER_NAME = 0x00000001,
			POWER_FORCE = 0x00001000,
			POWER_DUMPDW = 0x00002000
		}

		/// <summary>
		/// Integer copies of the PowerRequirement flags, passed to GetDevicePower and
		/// SetSystemPowerState without an enum cast.
		/// </summary>
		private const int POWER_NAME = 0x00000001;
		private const int POWER_FORCE = 0x00001000;

		/// <summary>
		/// Two accepted orientation boxes for the phone held against the ear, one per side. A
		/// vector inside either box counts as against the ear.
		/// </summary>
		private struct SensorRanges
		{
			public SidedSensorRanges Left;

			public SidedSensorRanges Right;
		}

		/// <summary>
		/// Inclusive lower and upper bounds for each axis of a GVector. DimensionBetween widens any
		/// bound of 1000 or more to 5000, and any bound of -1000 or less to -5000, so those values
		/// act as open ends.
		/// </summary>
		private struct SidedSensorRanges
		{
			public int ZUpper;

			public int ZLower;

			public int YUpper;

			public int YLower;

			public int XUpper;

			public int XLower;
		}

		/// <summary>
		/// Options loaded once by PopulateSettings into _settings and read by the helpers. Each
		/// boolean is true only when its registry DWORD equals 1, so a stored 2 reads as false.
		/// </summary>
		private struct Settings
		{
			public bool IgnoreFirstScreenOff;

			public bool IgnoreLightSensor;

			public bool KeepOnIfPowered;

			/// <summary>
			/// Lower-case, comma-joined process names. OverridingApplicationIsRunning searches for
			/// each running process name as a substring of this whole string.
			/// </summary>
			public string OverridingApplications;

			public bool Log;

			public bool SwitchSpeakerPhoneOff;

			public bool SwitchSpeakerPhoneOn;

			public bool AlwaysOn;

			public bool SwitchOffForBluetooth;

			public bool SwitchOffAfterBluetooth;

			public bool ShowPhoneAtScreenOn;

			public bool SpeakerphoneOnFaceDown;

			/// <summary>
			/// Minutes the screen-override mode may last before Main returns to the default
			/// behaviour. A value of 0 or less disables the timeout.
			/// </summary>
			public int OverrideTimeout;

			public bool AutoPressLSoftKey;

			/// <summary>
			/// Milliseconds SwitchLockOff waits between its two key presses; 0 unless set in the
			/// registry.
			/// </summary>
			public int UnlockKeyDelay;

			public bool DontUnlock;

			public bool DisableAutoLock;
		}

        /// <summary>
        /// Filled in by GetSystemPowerStatusEx. Being a class, it is marshalled as a pointer to the
        /// native structure, so the field order and sizes must stay sequential and unchanged. Only
        /// ACLineStatus is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX
        {
            public byte ACLineStatus = 0;

            public byte BatteryFlag = 0;

            public byte BatteryLifePercent = 0;

            public byte Reserved1 = 0;

            public uint BatteryLifeTime = 0;

            public uint BatteryFullLifeTime = 0;

            public byte Reserved2 = 0;

            public byte BackupBatteryFlag = 0;

            public byte BackupBatteryLifePercent = 0;

            public byte Reserved3 = 0;

            public uint BackupBatteryLifeTime = 0;

            public uint BackupBatteryFullLifeTime = 0;
        }

		/// <summary>
		/// Native power and device calls from coredll.dll, the Windows CE core library.
		/// </summary>
		[DllImport("coredll.dll")]
		public static extern int GetSystemPowerState(StringBuilder psState, Int32 dwLength, out PowerState flags);

		[DllImport("coredll.dll")]
		public static extern bool PowerPolicyNotify(int dwMessage, int dwData);

		[DllImport("coredll.dll")]
		public static extern int SetSystemPowerState(string psState, int StateFlags, int Options);

		[DllImport("coredll")]
		private static extern int GetDevicePower(string pvDevice, int dwDeviceFlags, ref DevicePowerState DeviceState);

		[DllImport("coredll")]
		private static extern int SetDevicePower(string pvDevice, int dwDeviceFlags, DevicePowerState DeviceState);

		[DllImport("coredll.dll")]
		public static extern int DevicePowerNotify(string device, DevicePowerState state, int flags);

		/// <summary>
		/// Restarts the system idle countdown; Main calls it on every loop pass.
		/// </summary>
		[DllImport("coredll.dll")]
		private static extern void SystemIdleTimerReset();

		[DllImport("coredll")]
		private static extern uint GetSystemPowerStatusEx(SYSTEM_POWER_STATUS_EX lpSystemPowerStatus, bool fUpdate);

		/// <summary>
		/// Imported by ordinal 218 rather than by name. SwitchSpeakerPhoneOn passes 1 and
		/// SwitchSpeakerPhoneOff passes 0.
		/// </summary>
		[DllImport("ossvcs.dll", EntryPoint = "#218")]
		public static extern void setSpeaker(int sValue);

		/// <summary>
		/// Current process ID. CheckAlreadyRunning uses it to skip this process, and every log line
		/// prints it.
		/// </summary>
		private static int _processID = 0;

		/// <summary>
		/// Against-ear ranges come from the registry or the defaults in FillSensorRanges; the
		/// in-hand and face-down ranges below are fixed in Main.
		/// </summary>
		private static SensorRanges _againstEarSensorRanges = new SensorRanges();

		private static SidedSensorRanges _inHandSensorRange = new SidedSensorRanges();

		private static SidedSensorRanges _faceDownSensorRange = new SidedSensorRanges();

		/// <summary>
		/// Current mode, changed only in Main. GetDefaultBehaviour recomputes it when an override
		/// ends or times out.
		/// </summary>
		private static Behaviours _behaviour = Behaviours.Normal;

		private static Settings _settings = new Settings();

		/// <summary>
		/// Cleared by the first ScreenOn that acts, so the automatic left soft key press happens at
		/// most once per run.
		/// </summary>
		private static bool _screenHasNotBeenSwitchedOnBefore = true;

		/// <summary>
		/// Opened lazily by whichever phone-state check runs first, then reused by all three. Main
		/// closes it after the loop.
		/// </summary>
		private static RegistryKey _phoneInfoKey;

		/// <summary>
		/// Assembly name; it also names the log file.
		/// </summary>
		private static string _appName;

		private static string _exeFilename;

		/// <summary>
		/// Time the screen override began, compared with OverrideTimeout in minutes.
		/// </summary>
		private static DateTime _overrideStartTime;

		/// <summary>
		/// Handles one whole call: guard checks, setup of ranges and settings, the polling loop,
		/// then end-of-call cleanup. Any exception ends the session. The catch forces logging on so
		/// the exception text is written even when Log was off, and a failure while logging is
		/// ignored.
		/// </summary>
		[MTAThread]
		static void Main()
		{
			try
			{
				Cursor.Current = Cursors.Default;

				// Counts every pass on which the reported screen state differs from
				// currentScreenState. Only the value 1 triggers the IgnoreFirstScreenOff handling.
				int sensorAwakeNotificationCount = 0;

				AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
				_appName = assemblyName.Name;
				_exeFilename = String.Format("{0}.exe", _appName);
				// Settings must be loaded before the first WriteLog, which checks _settings.Log.
				// _appName must be set before then too, because it names the log file.
				_settings = PopulateSettings();

				_processID = System.Diagnostics.Process.GetCurrentProcess().Id;

				// With closeThis true and closeOthers false, another running copy makes this one
				// exit and leaves the other untouched.
				if (!CheckAlreadyRunning(_exeFilename, _processID, true, false))
				{
					return;
				}

				// Highest priority for the polling thread. The loop still logs any gap of more
				// than a second between passes.
				Thread.CurrentThread.Priority = ThreadPriority.Highest;

				// Unattended mode is requested for the session and released with data 0 after the
				// loop. The result is only logged.
				bool setPowerPoliciesApplied = PowerPolicyNotify((int)PPN_Message.PPN_UNATTENDEDMODE, 1);

				Version currentVersion = assemblyName.Version;

				// Exits without action unless a call is talking or calling. This first check also
				// opens _phoneInfoKey for later use.
				if (PhoneCallTalking())
				{
					WriteLog("---Talking------ Start (v" + currentVersion.ToString() + ") ----------------");
				}
				else if (PhoneCallCalling())
				{
					WriteLog("---Calling------ Start (v" + currentVersion.ToString() + ") ----------------");
				}
				else
				{
					return;
				}

				// Sampled once here. The end-of-call Bluetooth handling uses this value, not a
				// fresh reading.
				bool bluetoothActive = (GetBluetoothHeadsetState() == DeviceStates.On);

				WriteLog("Assembly = " + Assembly.GetExecutingAssembly().GetName().FullName);
				WriteLog("Setting Power Policy Successful = " + setPowerPoliciesApplied.ToString());
				WriteLog("Overriding Application Running = " + OverridingApplicationIsRunning().ToString());
				WriteLog("Power Supply = " + GetPowerSupplyState().ToString());
				WriteLog("Bluetooth Active = " + bluetoothActive);

				// The ranges are set before the loop because GetPhoneState reads them on every
				// pass.
				_behaviour = GetDefaultBehaviour();
				_againstEarSensorRanges = FillSensorRanges();
				// Fixed in-hand box: X within ±100, Y from -100 to 880, and Z from -500 downward,
				// since -1000 widens to -5000 in DimensionBetween. Example: (0, 500, -800) misses
				// both default ear boxes and matches here.
				_inHandSensorRange.ZUpper = -500;
				_inHandSensorRange.ZLower = -1000;
				_inHandSensorRange.YUpper = 880;
				_inHandSensorRange.YLower = -100;
				_inHandSensorRange.XUpper = 100;
				_inHandSensorRange.XLower = -100;
				// Fixed face-down box: X and Y within ±70, and Z from 955 upward, since 1000
				// widens to 5000. Example: (10, -20, 980) fails the ear and in-hand boxes and
				// matches here.
				_faceDownSensorRange.ZUpper = 1000;
				_faceDownSensorRange.ZLower = 955;
				_faceDownSensorRange.YUpper = 70;
				_faceDownSensorRange.YLower = -70;
				_faceDownSensorRange.XUpper = 70;
				_faceDownSensorRange.XLower = -70;

				WriteLog(_againstEarSensorRanges);
				WriteLog("In-Hand Ranges", _inHandSensorRange);
				WriteLog("Face Down Ranges", _faceDownSensorRange);
				WriteLog(_settings);

				GSensor gSensor = new GSensor();
				LightSensor lightSensor = new LightSensor();
				StringBuilder currPowerStateString = new StringBuilder(260);
				PowerState currPowerState;

				// Logged in hex and as flag names, for diagnosis only.
				GetSystemPowerState(currPowerStateString, currPowerStateString.Capacity, out currPowerState);
				WriteLog(String.Format("Initial power state = {0} ({1})", currPowerState.ToString("X"), currPowerState.ToString()));

				DeviceStates currentScreenState = GetScreenState();

				WriteLog(String.Format("Initial screen state = {0}", currentScreenState.ToString()));

				// Assumed off at start, so a speakerphone that is already on makes the first pass
				// enter OverriddenSpeakerphone mode.
				DeviceStates currentSpeakerphoneState = DeviceStates.Off;
				// The result is discarded; this first call only logs the starting orientation and
				// runs the idle check.
				GetPhoneState(gSensor, lightSensor, currentScreenState);
				long lastRunLoopTicks = DateTime.Now.Ticks;
				// Holds the value to restore after the call. It stays 0 when DisableAutoLock is
				// off, and is then never used.
				int autoDeviceLockEnabled = 0;

				if (_settings.DisableAutoLock)
				{
					autoDeviceLockEnabled = SwitchAutoDeviceLockEnableOff();
				}

				// The loop ends as soon as neither talking nor calling is reported, so it can stop
				// between any two passes.
				while (ApplicationShouldBeActive())
				{
					SystemIdleTimerReset();
					UserInterface.PressKey(PocketPCKeys.Nothing);

					// Ticks are 100 ns, so 10,000,000 ticks is one second and dividing by 10,000
					// gives milliseconds. For example, a 25,000,000-tick gap logs 2500ms.
					if ((DateTime.Now.Ticks - lastRunLoopTicks) > 10000000)
					{
						WriteLog(String.Format("***************** Application has been asleep for {0}ms", (DateTime.Now.Ticks - lastRunLoopTicks) / 10000));
					}

					lastRunLoopTicks = DateTime.Now.Ticks;

					// observedScreenState is what the device reports now, while currentScreenState
					// is what this program last set or accepted. A difference means something else
					// changed the screen.
					DeviceStates observedScreenState = GetScreenState();
					PhoneStates observedPhoneState = GetPhoneState(gSensor, lightSensor, currentScreenState);
					// Stays Unknown unless the first mismatch is ignored. In that case it records
					// the program's own state for the check at the end of this pass.
					DeviceStates screenStateFromNotice = DeviceStates.Unknown;

					if (currentScreenState != observedScreenState)
					{
						sensorAwakeNotificationCount++;

						// On the first mismatch with IgnoreFirstScreenOff set, the program keeps
						// its own state instead of entering override mode. Every later mismatch
						// takes the route below.
						if ((sensorAwakeNotificationCount == 1) && _settings.IgnoreFirstScreenOff)
						{
							WriteLog(String.Format("Current screen state ({0}) doesn't match observed screen state ({1}) - ignoring as is first occurence", currentScreenState, observedScreenState));

							switch (currentScreenState)
							{
								case DeviceStates.On :
									screenStateFromNotice = DeviceStates.On;
									break;
								case DeviceStates.Off :
									screenStateFromNotice = DeviceStates.Off;
									break;
							}

							Thread.Sleep(200);
						}
						else if (_behaviour != Behaviours.OverriddenScreen)
						{
							WriteLog(String.Format("Current screen state ({0}) doesn't match observed screen state ({1})", currentScreenState, observedScreenState));

							// A screen that turned on while an incoming call is flagged is
							// accepted as the new state rather than treated as a user override.
							if ((observedScreenState == DeviceStates.On) && PhoneIncomingCall())
							{
								WriteLog("  - screen looks to have been switched on by incoming call, so ignore the change");

								currentScreenState = observedScreenState;
							}
							else
							{
								WriteLog("  - going into screen override mode");

								// While overridden, no automatic screen or speaker changes happen.
								// This lasts until the reported screen state matches
								// currentScreenState again or the timeout passes.
								_behaviour = Behaviours.OverriddenScreen;

								_overrideStartTime = DateTime.Now;
							}
						}
					}
					else if (_behaviour == Behaviours.OverriddenScreen)
					{
						WriteLog(String.Format("Current screen state ({0}) now matches observed screen state - resuming from overridden mode", currentScreenState));

						// GetDefaultBehaviour re-reads power, Bluetooth and the overriding
						// applications, so the restored mode can differ from the mode before the
						// override.
						_behaviour = GetDefaultBehaviour();
					}

					// Example: with OverrideTimeout 2, the override ends on the first pass more
					// than two minutes after _overrideStartTime.
					if ((_behaviour == Behaviours.OverriddenScreen) && (_settings.OverrideTimeout > 0))
					{
						if (DateTime.Now.Subtract(_overrideStartTime).TotalMinutes > _settings.OverrideTimeout)
						{
							WriteLog("Override Mode has timed out");

							_behaviour = GetDefaultBehaviour();
							// Resynchronising to the reported state stops the next pass from
							// seeing the same mismatch and entering override again at once.
							currentScreenState = GetScreenState();
						}
					}

					// The same scheme applies to the speakerphone. A difference from what this
					// program set enters OverriddenSpeakerphone, and a match ends it.
					DeviceStates observedSpeakerphoneState = GetSpeakerPhoneState();

					if (currentSpeakerphoneState != observedSpeakerphoneState)
					{
						if (_behaviour != Behaviours.OverriddenSpeakerphone)
						{
							WriteLog(String.Format("Current speakerphone state ({0}) doesn't match observed speakerphone state ({1}) - entering overridden mode", currentSpeakerphoneState, observedSpeakerphoneState));

							_behaviour = Behaviours.OverriddenSpeakerphone;
						}
					}
					else if (_behaviour == Behaviours.OverriddenSpeakerphone)
					{
						WriteLog(String.Format("Current speakerphone state ({0}) now matches observed speakerphone state - resuming from overridden mode", currentSpeakerphoneState));

						_behaviour = GetDefaultBehaviour();
					}

					// Automatic switching runs only in Normal mode; the overridden modes fall
					// through with no action.
					if (_behaviour == Behaviours.Normal)
					{
						switch (observedPhoneState)
						{
							case PhoneStates.AgainstEarInDark:
								// The screen is switched only when the program's own state
								// differs, so repeated passes in the same orientation make no
								// repeated power calls.
								if (currentScreenState != DeviceStates.Off)
								{
									currentScreenState = ScreenOff("Turned screen OFF because phone is against ear");
								}

								// This reads the device directly, so the speaker is turned off
								// even if this program never turned it on.
								if (GetSpeakerPhoneState() == DeviceStates.On)
								{
									WriteLog("Turned speakerphone OFF because phone is against ear");

									currentSpeakerphoneState = SwitchSpeakerPhoneOff();
								}

								break;

							case PhoneStates.InHand:
								if (currentScreenState != DeviceStates.On)
								{
									currentScreenState = ScreenOn("Turned screen ON because phone is in-hand");
								}

								// SwitchSpeakerPhoneOff wins when both speaker settings are on.
								// Turning the speaker on also requires the Bluetooth check to
								// return Off, so an Unknown result blocks it.
								if ((_settings.SwitchSpeakerPhoneOff) && (GetSpeakerPhoneState() == DeviceStates.On))
								{
									WriteLog("Turned speakerphone OFF because phone is in-hand");

									currentSpeakerphoneState = SwitchSpeakerPhoneOff();
								}
								else if ((_settings.SwitchSpeakerPhoneOn) && (GetSpeakerPhoneState() == DeviceStates.Off) && (GetBluetoothHeadsetState() == DeviceStates.Off))
								{
									WriteLog("Turned speakerphone ON because phone is in-hand");

									currentSpeakerphoneState = SwitchSpeakerPhoneOn();
								}

								break;

							case PhoneStates.FaceDown:
								if (currentScreenState != DeviceStates.Off)
								{
									currentScreenState = ScreenOff("Turned screen OFF because phone is face down");
								}

								// Requires the Bluetooth check to return exactly Off, so both an
								// active headset and an unreadable state prevent the switch.
								if ((_settings.SpeakerphoneOnFaceDown) && (GetSpeakerPhoneState() == DeviceStates.Off) && (GetBluetoothHeadsetState() == DeviceStates.Off))
								{
									WriteLog("Speakphone is off. Switching ON.");

									currentSpeakerphoneState = SwitchSpeakerPhoneOn();
								}

								break;
						}
					}
					else if ((_behaviour == Behaviours.AlwaysOn) && (observedScreenState != DeviceStates.On))
					{
						currentScreenState = ScreenOn("Turned screen ON due to Always on requirement");
					}
					else if ((_behaviour == Behaviours.AlwaysOff) && (observedScreenState != DeviceStates.Off))
					{
						currentScreenState = ScreenOff("Turned screen OFF due to Always off requirement");
					}

					// Forces the screen back to currentScreenState if the device still disagrees
					// after this pass. The log wording only records whether that state matches the
					// one remembered when the mismatch was ignored.
					if (screenStateFromNotice != DeviceStates.Unknown)
					{
						observedScreenState = GetScreenState();

						if (currentScreenState != observedScreenState)
						{
							switch (currentScreenState)
							{
								case DeviceStates.On:
									if (screenStateFromNotice == DeviceStates.On)
									{
										ScreenOn("Turned screen ON due to ignoring of first occurence");
									}
									else
									{
										ScreenOn("Turned screen ON despite ignoring of first occurence");
									}

									break;
								case DeviceStates.Off:
									if (screenStateFromNotice == DeviceStates.Off)
									{
										ScreenOff("Turned screen OFF due to ignoring of first occurence");
									}
									else
									{
										ScreenOff("Turned screen OFF despite ignoring of first occurence");
									}

									break;
							}
						}
					}
					
					// Pause between passes. Together with the sensor and registry reads, it sets
					// the polling rate.
					Thread.Sleep(200);
				}

				// After the call, the light sensor is closed and the speakerphone is turned off
				// before the screen is handled.
				lightSensor.Close();
				SwitchSpeakerPhoneOff();

				// After a Bluetooth call with SwitchOffAfterBluetooth set, this waits up to 20 ×
				// 500 ms = 10 seconds for the screen to come on, then turns it off once. Otherwise
				// the screen is turned on. Both paths pass justDoIt, because no call is active any
				// more.
				if (_settings.SwitchOffAfterBluetooth && bluetoothActive)
				{
					WriteLog("End of call, but keeping screen off");
					
					for (int count = 0; count < 20; count++)
					{
						if (GetScreenState() == DeviceStates.On)
						{
							ScreenOff("Turned screen off following a Bluetooth call", true);

							break;
						}

						Thread.Sleep(500);
					}
				}
				else
				{
					ScreenOn("Turned screen ON - end of call", true);
				}

				// Puts back the AutoDeviceLockEnable value saved before the loop.
				if (_settings.DisableAutoLock)
				{
					RestoreAutoDeviceLockEnable(autoDeviceLockEnabled);
				}

				WriteLog("---------------------- End -----------------------");
				WriteLog(String.Empty);

				// Releases the phone-state key opened lazily by the call checks.
				if (_phoneInfoKey != null)
				{
					_phoneInfoKey.Close();
				}

				PowerPolicyNotify((int)PPN_Message.PPN_UNATTENDEDMODE, 0);
			}

			catch (Exception ex)
			{
				try
				{
					// Logging is forced on so the exception is recorded, and the inner catch keeps
					// a logging failure from escaping Main.
					_settings.Log = true;

					WriteLog("An unexpected error has occured : " + ex.ToString());
				}
				catch
				{
					// Swallow
				}
			}
		}

        /// <summary>
        /// Writes the saved AutoDeviceLockEnable value back under ControlPanel\Backlight in the
        /// current-user hive. Any failure, including a missing key, is ignored.
        /// </summary>
        private static void RestoreAutoDeviceLockEnable(int autoDeviceLockEnable)
        {
            try
            {
                WriteLog(String.Format("Resetting Device Lock to {0}", autoDeviceLockEnable));

                RegistryKey myKey = Registry.CurrentUser.OpenSubKey("ControlPanel\\Backlight", true);
                myKey.SetValue("AutoDeviceLockEnable", autoDeviceLockEnable);

                myKey.Close();
            }
            catch
            {
                // Swallow
            }
        }

        /// <summary>
        /// Reads the current AutoDeviceLockEnable value, sets it to 0 and returns the old value for
        /// RestoreAutoDeviceLockEnable. A missing value reads as 0 because Convert.ToInt32(null) is
        /// 0. Any exception also leaves 0, so a later restore writes 0.
        /// </summary>
        private static int SwitchAutoDeviceLockEnableOff()
        {
            int autoDeviceLockEnabled = 0;

            try
            {
                WriteLog("Disabling Auto Device Lock...");

                RegistryKey myKey = Registry.CurrentUser.OpenSubKey("ControlPanel\\Backlight", true);
                autoDeviceLockEnabled = Convert.ToInt32(myKey.GetValue("AutoDeviceLockEnable"));
                myKey.SetValue("AutoDeviceLockEnable", 0);

                myKey.Close();

                WriteLog(String.Format("  ...Device Lock was set to {0}", autoDeviceLockEnabled));
            }
            catch
            {
                // Swallow
            }

            return autoDeviceLockEnabled;
        }

        /// <summary>
        /// Reports OnPower only when ACLineStatus is 1; any other value counts as battery.
        /// </summary>
        private static PowerSupplyStates GetPowerSupplyState()
        {
            PowerSupplyStates powerSupplyState = PowerSupplyStates.Unknown;
            SYSTEM_POWER_STATUS_EX PowerStatus = new SYSTEM_POWER_STATUS_EX();

            if (GetSystemPowerStatusEx(PowerStatus, true) == 1)
            {
                powerSupplyState = (PowerStatus.ACLineStatus == 1 ? PowerSupplyStates.OnPower : PowerSupplyStates.OnBattery);
            }

            return powerSupplyState;
        }

        /// <summary>
        /// Classifies the current orientation from one accelerometer vector and one light reading.
        /// The ear boxes are tested first, so a vector inside both an ear box and another box
        /// counts as against the ear. Each stage that takes more than 100 ms is logged.
        /// </summary>
        private static PhoneStates GetPhoneState(GSensor gSensor, LightSensor lightSensor, DeviceStates screenState)
        {
            int start = Environment.TickCount;

            // Checks the system power state before the sensors are read; see CheckIdleState.
            CheckIdleState();

            PhoneStates phoneState = PhoneStates.Unknown;

            GVector gVector = gSensor.GetGVector();

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered reading orientation {0}ms", Environment.TickCount - start));
            }

            start = Environment.TickCount;

            bool dark = lightSensor.IsDark();

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered reading lightSensor {0}ms", Environment.TickCount - start));
            }

            start = Environment.TickCount;

            if (VectorMatchesRange(gVector, _againstEarSensorRanges.Left) || VectorMatchesRange(gVector, _againstEarSensorRanges.Right))
            {
                // Counts as dark if the sensor says so, if the sensor is ignored, or if the screen
                // is already off. An off screen therefore stays off while the phone is at the ear.
                if (dark || _settings.IgnoreLightSensor || screenState == DeviceStates.Off)
                {
                    phoneState = PhoneStates.AgainstEarInDark;
                }
                else
                {
                    phoneState = PhoneStates.AgainstEarInLight;
                }
            }
            else if (VectorMatchesRange(gVector, _inHandSensorRange))
            {
                phoneState = PhoneStates.InHand;
            }
            else if (VectorMatchesRange(gVector, _faceDownSensorRange))
            {
                phoneState = PhoneStates.FaceDown;
            }
            else
            {
                // Used when the vector lies in none of the four boxes.
                phoneState = PhoneStates.Indeterminate;
            }

            WriteLog(String.Format("Phone orientation = {0} ({1}), Dark={2}", phoneState.ToString(), gVector.ToString(), dark.ToString()));

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered calculating orientation {0}ms", Environment.TickCount - start));
            }

            return phoneState;
        }

        /// <summary>
        /// Chooses the mode to use when no override applies. &amp;&amp; binds tighter than ||, so
        /// AlwaysOn results from external power with KeepOnIfPowered, from the AlwaysOn setting, or
        /// from a running overriding application. Only if none of these holds can
        /// SwitchOffForBluetooth with an active headset give AlwaysOff. Each call scans the process
        /// list and reads the registry.
        /// </summary>
        private static Behaviours GetDefaultBehaviour()
        {
            Behaviours behaviour = Behaviours.Normal;

            if (_settings.KeepOnIfPowered && GetPowerSupplyState() == PowerSupplyStates.OnPower || _settings.AlwaysOn || OverridingApplicationIsRunning())
            {
                behaviour = Behaviours.AlwaysOn;
            }
            else if (_settings.SwitchOffForBluetooth && GetBluetoothHeadsetState() == DeviceStates.On)
            {
                behaviour = Behaviours.AlwaysOff;
            }

            WriteLog("Behaviour Mode = " + behaviour.ToString());

            return behaviour;
        }

        /// <summary>
        /// True only when all three axes, each cast to int, lie within the box's inclusive bounds.
        /// </summary>
        private static bool VectorMatchesRange(GVector gVector, SidedSensorRanges sidedSensorRanges)
        {
            return (DimensionBetween((int)gVector.X, sidedSensorRanges.XLower, sidedSensorRanges.XUpper) &&
                    DimensionBetween((int)gVector.Y, sidedSensorRanges.YLower, sidedSensorRanges.YUpper) &&
                    DimensionBetween((int)gVector.Z, sidedSensorRanges.ZLower, sidedSensorRanges.ZUpper));
        }

        /// <summary>
        /// Inclusive range test in which a low bound of -1000 or less becomes -5000 and a high
        /// bound of 1000 or more becomes 5000. Example: bounds 3 and 1000 accept 1200, because 1000
        /// widens to 5000, while bounds 3 and 999 reject it.
        /// </summary>
        private static bool DimensionBetween(int valueToTest, int lowValue, int highValue)
        {
            return ((valueToTest >= (lowValue <= -1000 ? -5000 : lowValue)) && (valueToTest <= (highValue >= 1000 ? 5000 : highValue)));
        }

        /// <summary>
        /// Loads the two ear boxes from twelve registry values. If the key is missing, or any value
        /// is missing or not numeric, the catch overwrites all twelve fields with built-in
        /// defaults, so a partial set from the registry is never used. Example with the defaults:
        /// (400, 600, 100) falls in the left box.
        /// </summary>
        private static SensorRanges FillSensorRanges()
        {
            SensorRanges sensorRanges = new SensorRanges();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\HTC\HTCAPM\Phone", true);

            try
            {
                try
                {
                    sensorRanges.Left.XUpper = Convert.ToInt32(key.GetValue("Left_X_UpperBound").ToString());
                    sensorRanges.Left.XLower = Convert.ToInt32(key.GetValue("Left_X_LowerBound").ToString());
                    sensorRanges.Left.YUpper = Convert.ToInt32(key.GetValue("Left_Y_UpperBound").ToString());
                    sensorRanges.Left.YLower = Convert.ToInt32(key.GetValue("Left_Y_LowerBound").ToString());
                    sensorRanges.Left.ZUpper = Convert.ToInt32(key.GetValue("Left_Z_UpperBound").ToString());
                    sensorRanges.Left.ZLower = Convert.ToInt32(key.GetValue("Left_Z_LowerBound").ToString());
                    sensorRanges.Right.XUpper = Convert.ToInt32(key.GetValue("Right_X_UpperBound").ToString());
                    sensorRanges.Right.XLower = Convert.ToInt32(key.GetValue("Right_X_LowerBound").ToString());
                    sensorRanges.Right.YUpper = Convert.ToInt32(key.GetValue("Right_Y_UpperBound").ToString());
                    sensorRanges.Right.YLower = Convert.ToInt32(key.GetValue("Right_Y_LowerBound").ToString());
                    sensorRanges.Right.ZUpper = Convert.ToInt32(key.GetValue("Right_Z_UpperBound").ToString());
                    sensorRanges.Right.ZLower = Convert.ToInt32(key.GetValue("Right_Z_LowerBound").ToString());
                }
                catch
                {
                    WriteLog("HTC Orientations not available, using defaults");

                    sensorRanges.Left.XUpper = 1000;
                    sensorRanges.Left.XLower = 3;
                    sensorRanges.Left.YUpper = 1000;
                    sensorRanges.Left.YLower = 117;
                    sensorRanges.Left.ZUpper = 586;
                    sensorRanges.Left.ZLower = -310;
                    sensorRanges.Right.XUpper = 30;
                    sensorRanges.Right.XLower = -1000;
                    sensorRanges.Right.YUpper = 1000;
                    sensorRanges.Right.YLower = 252;
                    sensorRanges.Right.ZUpper = 468;
                    sensorRanges.Right.ZLower = -195;
                }
            }
            finally
            {
                // The key is null when it does not exist, which is why it is checked before
                // closing.
                if (key != null)
                {
                    key.Close();
                }
            }

            return sensorRanges;
        }

        /// <summary>
        /// Reads the power level of device BKL1: and maps D0 to D3 to On and D4 to Off. Any other
        /// value, including the Unspecified starting value, gives Unknown. Each read that takes
        /// more than 100 ms is logged.
        /// </summary>
        private static DeviceStates GetScreenState()
        {
            int start = Environment.TickCount;

            CheckIdleState();

            DeviceStates deviceState = DeviceStates.Unknown;
            DevicePowerState backlightState = DevicePowerState.Unspecified;
            GetDevicePower("BKL1:", POWER_NAME | POWER_FORCE, ref backlightState);

            switch (backlightState)
            {
                case DevicePowerState.D0:
                case DevicePowerState.D1:
                case DevicePowerState.D2:
                case DevicePowerState.D3:
                    deviceState = DeviceStates.On;

                    break;
                case DevicePowerState.D4:
                    deviceState = DeviceStates.Off;
                    break;
            }

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered reading ScreenState {0}ms", Environment.TickCount - start));
            }

            return deviceState;
        }

        /// <summary>
        /// True when bit 0x20000000 of the Status value is set. The value is unboxed straight to
        /// int, so it must be stored as a DWORD.
        /// </summary>
        private static bool PhoneCallTalking()
        {
            bool phoneCallInProgress = false;

            if (_phoneInfoKey == null)
            {
                _phoneInfoKey = Registry.LocalMachine.OpenSubKey(@"System\State\Phone");
            }

            phoneCallInProgress = ((0x20000000 & (int)_phoneInfoKey.GetValue("Status")) == 0x20000000);

            return phoneCallInProgress;
        }

        /// <summary>
        /// True when bit 0x00010000 of Status is set. Main uses it to accept a screen that turned
        /// on by itself.
        /// </summary>
        private static bool PhoneIncomingCall()
        {
            bool phoneCallIncoming = false;

            if (_phoneInfoKey == null)
            {
                _phoneInfoKey = Registry.LocalMachine.OpenSubKey(@"System\State\Phone");
            }

            phoneCallIncoming = ((0x00010000 & (int)_phoneInfoKey.GetValue("Status")) == 0x00010000);

            return phoneCallIncoming;
        }

        /// <summary>
        /// True when bit 0x00020000 of Status is set and Active Call Count is above 0. A missing
        /// count reads as 0 through Convert.ToInt32, which gives false.
        /// </summary>
        private static bool PhoneCallCalling()
        {
            bool phoneCallInProgress = false;

            if (_phoneInfoKey == null)
            {
                _phoneInfoKey = Registry.LocalMachine.OpenSubKey(@"System\State\Phone");
            }

            bool hookState = ((0x00020000 & (int)_phoneInfoKey.GetValue("Status")) == 0x00020000);
            int activeCallCount = Convert.ToInt32(_phoneInfoKey.GetValue("Active Call Count"));

            phoneCallInProgress = (hookState && (activeCallCount > 0));

            return phoneCallInProgress;
        }

        /// <summary>
        /// Scans running processes for another one whose name equals the given file name, ignoring
        /// case. With closeOthers set, matches are killed and the scan continues; without it, the
        /// scan stops at the first match. The result is false only when a match was found and
        /// closeThis is set.
        /// </summary>
        private static bool CheckAlreadyRunning(string filename, int currentProcessID, bool closeThis, bool closeOthers)
        {
            bool continueRunning = true;
            bool instanceFound = false;

            Process[] processes = Process.GetProcesses();
            
            WriteLog("Checking for existing instance of " + filename);

            for (int count = 0; count < processes.Length; count++)
            {
                if ((processes[count].ProcessName.ToLower() == filename.ToLower()) && ((int)processes[count].ProcessId != currentProcessID))
                {
                    instanceFound = true;

                    if (closeOthers)
                    {
                        processes[count].Kill();
                    }
                    else
                    {
                        break;
                    }
                }
            }

            if (instanceFound && closeThis)
            {
                WriteLog("Instance found - exiting");

                continueRunning = false;
            }
            else
            {
                WriteLog("Instance not found - continuing");
            }

            return continueRunning;
        }

        /// <summary>
        /// Returns true at the first running process whose lower-case name occurs anywhere in the
        /// OverridingApplications string. This is a substring search of the whole comma-joined
        /// list, so a name matching part of one entry also counts.
        /// </summary>
        private static bool OverridingApplicationIsRunning()
        {
            Process[] processes = Process.GetProcesses();

            for (int count = 0; count < processes.Length; count++)
            {
                if (_settings.OverridingApplications.IndexOf(processes[count].ProcessName.ToLower()) > -1)
                {
                    WriteLog("Overriding application found running - " + processes[count].ProcessName);

                    return true;
                }
            }

            WriteLog("No overriding applications detected");

            return false;
        }

        /// <summary>
        /// Starts from built-in defaults, then overwrites them from the application's registry key.
        /// A missing key makes the first read throw, so all defaults stay, while an exception part
        /// way through keeps the values already read. When the key opens, SpeakerphoneOnFaceDown
        /// becomes false unless stored as 1. OverridingApplications becomes the stored list, or
        /// empty if absent, with OverridingApplicationsCustom appended after a comma.
        /// </summary>
        private static Settings PopulateSettings()
        {
            Settings settings = new Settings();

            settings.IgnoreFirstScreenOff = false;
            settings.IgnoreLightSensor = false;
            settings.KeepOnIfPowered = false;
            settings.Log = false;
            settings.SwitchOffForBluetooth = false;
            settings.SpeakerphoneOnFaceDown = true;
            settings.SwitchSpeakerPhoneOff = false;
            settings.SwitchSpeakerPhoneOn = false;
            settings.ShowPhoneAtScreenOn = false;
            settings.AutoPressLSoftKey = false;
            settings.OverrideTimeout = 0;
            settings.OverridingApplications = "tomtom navigator.exe";
            settings.DontUnlock = false;
            settings.DisableAutoLock = false;
            settings.SwitchOffAfterBluetooth = false;

            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Fenlano\Touch_Incall_Screen_Tweak", false);

                settings.IgnoreFirstScreenOff = (Convert.ToInt32(regKey.GetValue("IgnoreFirstScreenOff", 0)) == 1);
                settings.IgnoreLightSensor = (Convert.ToInt32(regKey.GetValue("IgnoreLightSensor", 0)) == 1);
                settings.KeepOnIfPowered = (Convert.ToInt32(regKey.GetValue("KeepOnIfPowered", 0)) == 1);
                settings.AlwaysOn = (Convert.ToInt32(regKey.GetValue("AlwaysOn", 0)) == 1);
                settings.OverridingApplications = Convert.ToString(regKey.GetValue("OverridingApplications", String.Empty)).ToLower();
                settings.SwitchOffForBluetooth = (Convert.ToInt32(regKey.GetValue("SwitchOffForBluetooth", 0)) == 1);
                settings.SwitchOffAfterBluetooth = (Convert.ToInt32(regKey.GetValue("SwitchOffAfterBluetooth", 0)) == 1);
                settings.DontUnlock = (Convert.ToInt32(regKey.GetValue("DontUnlock", 0)) == 1);
                settings.DisableAutoLock = (Convert.ToInt32(regKey.GetValue("DisableAutoLock", 0)) == 1);
                settings.ShowPhoneAtScreenOn = (Convert.ToInt32(regKey.GetValue("ShowPhoneAtScreenOn", 0)) == 1);
                settings.AutoPressLSoftKey = (Convert.ToInt32(regKey.GetValue("AutoPressLSoftKey", 0)) == 1);
                settings.SpeakerphoneOnFaceDown = (Convert.ToInt32(regKey.GetValue("SpeakerphoneOnFaceDown", 0)) == 1);
                settings.SwitchSpeakerPhoneOff = (Convert.ToInt32(regKey.GetValue("SwitchSpeakerPhoneOff", 0)) == 1);
                settings.SwitchSpeakerPhoneOn = (Convert.ToInt32(regKey.GetValue("SwitchSpeakerPhoneOn", 0)) == 1);
                settings.OverrideTimeout = (Convert.ToInt32(regKey.GetValue("OverrideTimeout", 0)));
                settings.Log = (Convert.ToInt32(regKey.GetValue("Log", 0)) == 1);
                settings.UnlockKeyDelay = (Convert.ToInt32(regKey.GetValue("UnlockKeyDelay", 0)));

                string customApps = Convert.ToString(regKey.GetValue("OverridingApplicationsCustom", String.Empty)).ToLower();

                if (customApps.Length > 0)
                {
                    if (settings.OverridingApplications.Length > 0)
                    {
                        settings.OverridingApplications = settings.OverridingApplications + ",";
                    }

                    settings.OverridingApplications = settings.OverridingApplications + customApps.ToLower();
                }

                regKey.Close();
            }
            catch
            {
                // Swallow
            }

            return settings;
        }

        /// <summary>
        /// Maps the Speaker value under System\State\Hardware: 1 is On and 0 is Off. A missing
        /// value reads as 0 and so gives Off, while any other value or a failed read gives Unknown.
        /// </summary>
        private static DeviceStates GetSpeakerPhoneState()
        {
            int start = Environment.TickCount;

            DeviceStates deviceState = DeviceStates.Unknown;

            try
            {
                RegistryKey hardwareKey = Registry.LocalMachine.OpenSubKey(@"System\State\Hardware", false);

                switch (Convert.ToInt32(hardwareKey.GetValue("Speaker")))
                {
                    case 1:
                        deviceState = DeviceStates.On;
                        break;
                    case 0:
                        deviceState = DeviceStates.Off;
                        break;
                }

                hardwareKey.Close();
            }
            catch
            {
                // Swallow
            }

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered reading Speakerphone state {0}ms", Environment.TickCount - start));
            }

            return deviceState;
        }

        /// <summary>
        /// Tests bit 0x2 of the Lock value under System\State: set gives On and clear gives Off.
        /// Because of the mask only those two cases occur, so Unknown means the key could not be
        /// read.
        /// </summary>
        private static DeviceStates GetLockState()
        {
            DeviceStates deviceState = DeviceStates.Unknown;

            try
            {
                RegistryKey stateKey = Registry.LocalMachine.OpenSubKey(@"System\State", false);

                WriteLog(String.Format("Lock = {0}", stateKey.GetValue("Lock")));

                switch (Convert.ToInt32(stateKey.GetValue("Lock")) & 0x2)
                {
                    case 0x2:
                        deviceState = DeviceStates.On;

                        break;
                    case 0:
                        deviceState = DeviceStates.Off;

                        break;
                }

                stateKey.Close();
            }
            catch
            {
                // Swallow
            }

            return deviceState;
        }

        /// <summary>
        /// Presses the left soft key, waits UnlockKeyDelay milliseconds, then presses the Multiply
        /// key. ScreenOn calls it when the lock bit is set and DontUnlock is off.
        /// </summary>
        private static void SwitchLockOff()
        {
            WriteLog("Requesting Lock off...");
            
            UserInterface.PressKey(PocketPCKeys.LeftSoftKey);
            
            Thread.Sleep(_settings.UnlockKeyDelay);
            UserInterface.PressKey(Keys.Multiply);
        }

        /// <summary>
        /// Returns the state it requested, so Main stores it without reading the device back.
        /// </summary>
        private static DeviceStates SwitchSpeakerPhoneOn()
        {
            setSpeaker(1);

            return DeviceStates.On;
        }

        private static DeviceStates SwitchSpeakerPhoneOff()
        {
            setSpeaker(0);

            return DeviceStates.Off;
        }

        /// <summary>
        /// On when bit 0x10 of the Bluetooth value is set, otherwise Off, and a missing value reads
        /// as 0. Unknown results only when the key cannot be opened or read.
        /// </summary>
        private static DeviceStates GetBluetoothHeadsetState()
        {
            DeviceStates deviceState = DeviceStates.Unknown;

            try
            {
                RegistryKey hardwareKey = Registry.LocalMachine.OpenSubKey(@"System\State\Hardware", false);
                int bluetoothData = Convert.ToInt32(hardwareKey.GetValue("Bluetooth"));

                if ((bluetoothData & 0x10) == 0x10)
                {
                    deviceState = DeviceStates.On;
                }
                else
                {
                    deviceState = DeviceStates.Off;
                }

                hardwareKey.Close();
            }
            catch
            {
                // Swallow
            }

            return deviceState;
        }

        /// <summary>
        /// Overload used inside the loop; it acts only while a call is still active.
        /// </summary>
        private static DeviceStates ScreenOn(string logMessage)
        {
            return ScreenOn(logMessage, false);
        }

        /// <summary>
        /// Forces the system power state to ON, then tries to unlock if the lock bit is set and
        /// DontUnlock is off. The lock is read again afterwards, so the ShowPhoneAtScreenOn step
        /// runs only once the device reports unlocked. The return value is On in every case,
        /// including when the call has ended and nothing was switched.
        /// </summary>
        private static DeviceStates ScreenOn(string logMessage, bool justDoIt)
        {
            int start = Environment.TickCount;

            if (justDoIt || ApplicationShouldBeActive())
            {
                SetSystemPowerState(null, (int)PowerState.POWER_STATE_ON, POWER_FORCE);
                WriteLog(logMessage);

                if ((GetLockState() == DeviceStates.On) && (!_settings.DontUnlock))
                {
                    SwitchLockOff();
                }

                if (GetLockState() == DeviceStates.Off)
                {
                    if (_settings.ShowPhoneAtScreenOn)
                    {
                        WriteLog("Reactivating cprog.exe");

                        // If activating the existing process fails, a new one is started.
                        if (!Process.ActivateProcess("cprog.exe"))
                        {
                            WriteLog("Reactivation failed - running cprog.exe");

                            Process.Run("cprog.exe");
                        }

                        // The left soft key is pressed only during the first ScreenOn that acts in
                        // this run.
                        if (_screenHasNotBeenSwitchedOnBefore && _settings.AutoPressLSoftKey)
                        {
                            WriteLog("Pressing left soft key");

                            UserInterface.PressKey(PocketPCKeys.LeftSoftKey);
                        }
                    }
                }

                _screenHasNotBeenSwitchedOnBefore = false;
            }
            else
            {
                WriteLog(String.Format("Was to switch screen on ({0}), but application should no longer be active", logMessage));
            }

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered switching screen on {0}ms", Environment.TickCount - start));
            }

            return DeviceStates.On;
        }

        private static DeviceStates ScreenOff(string logMessage)
        {
            return ScreenOff(logMessage, false);
        }

        /// <summary>
        /// Turns the screen off by forcing POWER_STATE_IDLE, and returns Off in every case. Without
        /// justDoIt, it does nothing once the call has ended.
        /// </summary>
        private static DeviceStates ScreenOff(string logMessage, bool justDoIt)
        {
            int start = Environment.TickCount;

            if (justDoIt || ApplicationShouldBeActive())
            {
                SetSystemPowerState(null, (int)PowerState.POWER_STATE_IDLE, POWER_FORCE);
                WriteLog(logMessage);
            }
            else
            {
                WriteLog(String.Format("Was to switch screen off ({0}), but application should no longer be active", logMessage));
            }

            if ((Environment.TickCount - start) > 100)
            {
                WriteLog(String.Format("***************** Delay encountered switching screen off {0}ms", Environment.TickCount - start));
            }

            return DeviceStates.Off;
        }

        /// <summary>
        /// A call counts as active while talking or calling is reported. This is the loop
        /// condition, and ScreenOn and ScreenOff also check it unless justDoIt is set.
        /// </summary>
        private static bool ApplicationShouldBeActive()
        {
            return PhoneCallTalking() || PhoneCallCalling();
        }

        /// <summary>
        /// Appends one line to a text file named after the assembly in the root folder, opening and
        /// closing the file for each entry. Each line holds the timestamp, the process ID as ten
        /// digits and then the entry, so process ID 42 prints as 0000000042. An empty entry writes
        /// a blank line. Nothing is written unless Log is set, and failures are ignored.
        /// </summary>
        private static void WriteLog(string entry)
        {
            try
            {
                if (_settings.Log)
                {
                    StreamWriter file = File.AppendText(String.Format(@"\{0}.txt", _appName));

                    if (entry.Length > 0)
                    {
                        file.WriteLine(String.Format("{0} {2}  {1}", DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"), entry, ((uint)_processID).ToString("0000000000")));
                    }
                    else
                    {
                        file.WriteLine();
                    }

                    file.Close();
                }
            }
            catch
            {
                // Swallow
            }
        }

        /// <summary>
        /// Reads the system power state and, if none of ON, IDLE or PASSWORD is set, forces IDLE
        /// and logs the result. It runs before each screen and orientation read.
        /// </summary>
        private static void CheckIdleState()
        {
            StringBuilder CurrPowerStateString = new StringBuilder(260);
            PowerState CurrPowerState;

            GetSystemPowerState(CurrPowerStateString, CurrPowerStateString.Capacity, out CurrPowerState);

            if ((CurrPowerState & (PowerState.POWER_STATE_ON | PowerState.POWER_STATE_IDLE | PowerState.POWER_STATE_PASSWORD)) == 0)
            {
                WriteLog(String.Format("***************** Sensor has gone to sleep - power state = {0} ({1})", CurrPowerState.ToString("X"), CurrPowerState.ToString()));

                int result = SetSystemPowerState(null, (int)PowerState.POWER_STATE_IDLE, POWER_FORCE);
                WriteLog(String.Format("  ...so attempted to put into idle state. Result = {0}", result));
            }
        }

        /// <summary>
        /// Logs both ear boxes through the titled overload.
        /// </summary>
        private static void WriteLog(SensorRanges sensorRanges)
        {
            WriteLog("Left Ranges", sensorRanges.Left);
            WriteLog("Right Ranges", sensorRanges.Right);
        }

        /// <summary>
        /// Writes each axis as lower,upper under the given title.
        /// </summary>
        private static void WriteLog(string title, SidedSensorRanges sidedSensorRanges)
        {
            WriteLog(title + ":");
            WriteLog(String.Format("  X {0},{1}", sidedSensorRanges.XLower, sidedSensorRanges.XUpper));
            WriteLog(String.Format("  Y {0},{1}", sidedSensorRanges.YLower, sidedSensorRanges.YUpper));
            WriteLog(String.Format("  Z {0},{1}", sidedSensorRanges.ZLower, sidedSensorRanges.ZUpper));
        }

        /// <summary>
        /// Logs the loaded settings; Log and UnlockKeyDelay are not included.
        /// </summary>
        private static void WriteLog(Settings settings)
        {
            WriteLog("Settings:");
            WriteLog(String.Format("  {0}:{1}", "IgnoreFirstScreenOff", settings.IgnoreFirstScreenOff));
            WriteLog(String.Format("  {0}:{1}", "IgnoreLightSensor", settings.IgnoreLightSensor));
            WriteLog(String.Format("  {0}:{1}", "KeepOnIfPowered", settings.KeepOnIfPowered));
            WriteLog(String.Format("  {0}:{1}", "AlwaysOn", settings.AlwaysOn));
            WriteLog(String.Format("  {0}:{1}", "SwitchOffForBluetooth", settings.SwitchOffForBluetooth));
            WriteLog(String.Format("  {0}:{1}", "SwitchOffAfterBluetooth", settings.SwitchOffAfterBluetooth));
            WriteLog(String.Format("  {0}:{1}", "SpeakerphoneOnFaceDown", settings.SpeakerphoneOnFaceDown));
            WriteLog(String.Format("  {0}:{1}", "SwitchSpeakerPhoneOff", settings.SwitchSpeakerPhoneOff));
            WriteLog(String.Format("  {0}:{1}", "SwitchSpeakerPhoneOn", settings.SwitchSpeakerPhoneOn));
            WriteLog(String.Format("  {0}:{1}", "DontUnlock", settings.DontUnlock));
            WriteLog(String.Format("  {0}:{1}", "DisableAutoLock", settings.DisableAutoLock));
            WriteLog(String.Format("  {0}:{1}", "ShowPhoneAtScreenOn", settings.ShowPhoneAtScreenOn));
            WriteLog(String.Format("  {0}:{1}", "AutoPressLSoftKey", settings.AutoPressLSoftKey));
            WriteLog(String.Format("  {0}:{1}", "OverrideTimeout", settings.OverrideTimeout));
            WriteLog(String.Format("  {0}:{1}", "OverridingApplications", settings.OverridingApplications));
        }
	}
}
