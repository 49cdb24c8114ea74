/*
 * Reads the phone's light sensor to tell whether it is fully dark. The constructor opens the
 * sensor handle, and IsDark reads a fresh sample into _data on each call. Close releases the
 * handle, so it must be the last call.
 */
using System;

using System.Runtime.InteropServices;

namespace Sensors
{
    class LightSensor
    {
        #region HTC Roto Native Methods

        [DllImport("HTCSensorSDK")]
        static extern IntPtr HTCSensorGetDataOutput(IntPtr handle,
            out HTCLightSensorData sensorData);

        #endregion

        #region Data

        IntPtr hSensor = IntPtr.Zero;
        private HTCLightSensorData _data = new HTCLightSensorData();

        #endregion

        #region Construction

        public LightSensor()
        {
            hSensor = HTCNativeMethods.HTCSensorOpen(HTCSensor.Light);
        }

        #endregion

        #region Public Methods

        public bool IsDark()
        {
            HTCSensorGetDataOutput(hSensor, out _data);
            // Only an exact zero reading counts as dark; any light at all gives false.
            return (_data.Luminance == 0);
        }

        public void Close()
        {
            HTCNativeMethods.HTCSensorClose(hSensor);
        }

        #endregion

        [StructLayout(LayoutKind.Sequential)]
        public struct HTCLightSensorData
        {
            public Int32 Reserved0;
            public Byte Luminance;
        }

    }
}
