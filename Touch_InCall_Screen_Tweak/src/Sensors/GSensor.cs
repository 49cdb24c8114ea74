/*
 * Reads the phone's G-sensor. The constructor opens the sensor handle, and GetGVector reads a fresh
 * sample into _data on each call and returns its tilts, in thousandths of g, as a GVector.
 */
using System;

using System.Runtime.InteropServices;

namespace Sensors
{
    class GSensor
    {
        #region HTC Roto Native Methods

        [DllImport("HTCSensorSDK")]
        static extern IntPtr HTCSensorGetDataOutput(IntPtr handle,
            out HTCGSensorData sensorData);

        #endregion

        #region Data

        IntPtr hSensor = IntPtr.Zero;
        private HTCGSensorData _data = new HTCGSensorData();

        #endregion

        #region Construction

        public GSensor()
        {
            hSensor = HTCNativeMethods.HTCSensorOpen(HTCSensor.GSensor);
        }

        #endregion

        #region Public Methods

        public GVector GetGVector()
        {
            HTCSensorGetDataOutput(hSensor, out _data);

            GVector gVector = new GVector();
            gVector.X = _data.TiltX;
            gVector.Y = _data.TiltY;
            gVector.Z = _data.TiltZ;

            return gVector;
        }

        #endregion

        [StructLayout(LayoutKind.Sequential)]
        public struct HTCGSensorData
        {
            public short TiltX;
            public short TiltY;
            public short TiltZ;
            public short Unknown1;
            public int AngleY;
            public int AngleX;
            public int Unknown2;
        }

    }

    struct GVector
    {
        public double X;
        public double Y;
        public double Z;

        public override string ToString()
        {
            return String.Format("X={0}, Y={1}, Z={2}", X, Y, Z);
        }
    }
}
