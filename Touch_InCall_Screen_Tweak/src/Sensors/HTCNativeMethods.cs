/*
 * The HTC sensor library's calls that every sensor shares. HTCSensorOpen returns the handle of the
 * sensor named by HTCSensor, and HTCSensorClose releases it.
 */
using System;

using System.Runtime.InteropServices;

namespace Sensors
{
    enum HTCSensor
    {
        GSensor = 1,
        Light = 2
    }

    class HTCNativeMethods
    {
        #region HTC Roto Native Methods

        [DllImport("HTCSensorSDK")]
        public static extern IntPtr HTCSensorOpen(HTCSensor sensor);

        [DllImport("HTCSensorSDK")]
        public static extern void HTCSensorClose(IntPtr handle);

        #endregion
    }
}
