/*
 * Walks the top-level window list to map a process id to one of its windows, then brings that
 * window to the front. EnumerateTopWindows collects every window that has no parent and a
 * non-empty caption. GetWindowForProcess looks up the owning process of each one and returns the
 * first match, and ActivateWindow foregrounds that handle. Process.ActivateProcess calls these in
 * that order.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Touch_InCall_Screen_Tweak
{
	/// <summary>
	/// Provides plumbing to deal with enumerating windows and manipulating 
	/// the window state.
	/// </summary>
	public class WindowHelper
	{
		private const uint GW_HWNDFIRST = 0;
		private const uint GW_HWNDLAST = 1;
		private const uint GW_HWNDNEXT = 2;
		private const uint GW_HWNDPREV = 3;
		private const uint GW_OWNER = 4;
		private const uint GW_CHILD = 5;

		[DllImport("coredll.dll")]
		private extern static IntPtr GetWindow(IntPtr hWnd, uint uCmd);

		[DllImport("coredll.dll", SetLastError=true)]
		private extern static int GetWindowText(IntPtr hWnd, [Out] System.Text.StringBuilder lpString, int nMaxCount);

		[DllImport("coredll.dll", SetLastError=true, CharSet=CharSet.Auto)]
		private extern	static int GetWindowTextLength(IntPtr hWnd);

		[DllImport("coredll.dll")]
		private extern static IntPtr GetParent(IntPtr hWnd);

		[DllImport("coredll.dll")]
		private extern static int GetWindowLong(IntPtr hWnd, int cmd);

		[DllImport("coredll.dll")]
		private extern static IntPtr GetActiveWindow ();

		[DllImport("coredll.dll", SetLastError = true)]
		private extern static uint GetWindowThreadProcessId(IntPtr hWnd, out IntPtr processId);

		[DllImport("coredll.dll")]
		private extern static bool SetForegroundWindow(IntPtr hWnd);
	

		/// <summary>
		/// Returns a list of the top most windows.
		/// </summary>
		/// <returns></returns>
		public static Window[] EnumerateTopWindows()
		{			
			ArrayList windows = new ArrayList();
			IntPtr hwnd = IntPtr.Zero;
			Window window = null;
			System.Text.StringBuilder title = null;

			// The active window serves only to reach its sibling list: GW_HWNDFIRST moves to the
			// first window in that list, and GW_HWNDNEXT steps through the rest until zero comes
			// back.
			hwnd = GetActiveWindow ();
			hwnd = GetWindow(hwnd, GW_HWNDFIRST);
			
			while (hwnd != IntPtr.Zero)
			{
				IntPtr ownerWnd = GetParent (hwnd);

				// Windows that have a parent or an empty caption are skipped, so
				// GetWindowForProcess can never return an untitled window.
				if (ownerWnd == IntPtr.Zero )
				{
					int length = GetWindowTextLength(hwnd);

					if (length > 0)
					{
						window = new Window ();
						window.Handle = hwnd;

						// Capacity is the length plus one so that the terminating NUL fits and the
						// whole caption is copied.
						title = new System.Text.StringBuilder(length + 1);
						GetWindowText(hwnd, title, title.Capacity);
						window.Caption = title.ToString ();
						windows.Add (window);
					}
				}
				hwnd = GetWindow(hwnd, GW_HWNDNEXT);
			}

            return (Window[])windows.ToArray(typeof(Window));
		}

		/// <summary>
		/// Returns the a window handle for a process.
		/// </summary>
		/// <param name="processId"></param>
		/// <returns></returns>
		public static IntPtr GetWindowForProcess (IntPtr processId)
		{
			// A zero id returns IntPtr.Zero at once; otherwise the first listed window whose owner
			// id equals processId wins, compared as 64-bit values.
			if (processId != IntPtr.Zero)
			{
				Window[] windows = EnumerateTopWindows();

				foreach (Window win in windows)
				{
					IntPtr id;
					GetWindowThreadProcessId(win.Handle, out id);
				
					if (processId.ToInt64 () == id.ToInt64 ())
					{
						return win.Handle;
					}
				}
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Activates the window.
		/// </summary>
		/// <param name="hWnd"></param>
		/// <returns></returns>
		public static bool ActivateWindow(IntPtr hWnd)
		{
			return SetForegroundWindow(hWnd);
		}
	}

    public class Window
    {
        public IntPtr Handle;
        public string Caption;

        public override string ToString()
        {
            return Caption;
        }
    }
}
