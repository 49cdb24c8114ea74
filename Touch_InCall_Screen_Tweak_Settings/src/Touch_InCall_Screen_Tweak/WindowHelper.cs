/*
 * Finds the windows at the top of the window tree and maps a process id to one of them so that it
 * can be brought to the front. EnumerateTopWindows walks the sibling list from its first entry,
 * keeping each window that has no parent and a non-empty caption. GetWindowForProcess searches
 * that list for the first window owned by the given process, and ActivateWindow foregrounds the
 * handle it returns.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace Touch_InCall_Screen_Tweak
{

	public class WindowHelper
	{

		/// <summary>
		/// Every member is static, so an instance holds nothing.
		/// </summary>
		public WindowHelper()
		{

		}

		#region constants

		private const uint GW_HWNDFIRST	=	0;
		private const uint GW_HWNDLAST	=	1;
		private const uint GW_HWNDNEXT	=	2;
		private const uint GW_HWNDPREV	=	3;
		private const uint GW_OWNER		=	4;
		private const uint GW_CHILD		=	5;

		#endregion

		#region Win32

		[DllImport( "coredll.dll" )]
		private static extern IntPtr GetWindow( IntPtr hWnd, uint uCmd );

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern int GetWindowText(IntPtr hWnd, [Out] StringBuilder lpString, int nMaxCount);

		[DllImport("coredll.dll", CharSet=CharSet.Auto, SetLastError=true)]
		private static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("coredll.dll")]
		private static extern IntPtr GetParent( IntPtr hWnd );

		[DllImport("coredll.dll")]
		private static extern int GetWindowLong( IntPtr hWnd, int cmd );

		[DllImport("coredll.dll")]
		private static extern IntPtr GetActiveWindow();

		[DllImport("coredll.dll", SetLastError=true)]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd,out IntPtr processId);

		[DllImport("coredll.dll")]
		private static extern bool SetForegroundWindow( IntPtr hWnd );

		#endregion

		#region static methods

		public static Window[] EnumerateTopWindows()
		{
			ArrayList wnds = new ArrayList();

			IntPtr hWnd = IntPtr.Zero;
			Window wnd = null;
			StringBuilder sb = null;

			// The active window only gives an entry into the sibling list; GW_HWNDFIRST rewinds to
			// its start, so windows listed before the active one are included too.
			hWnd = GetActiveWindow();
			hWnd = GetWindow(hWnd,GW_HWNDFIRST);

			while( hWnd != IntPtr.Zero )
			{
				IntPtr ownerWnd = GetParent(hWnd);

				if( ownerWnd == IntPtr.Zero )
				{
					int len = GetWindowTextLength(hWnd);

					if( len > 0 )
					{
						wnd = new Window();
						wnd.Handle = hWnd;

						// Room for len characters plus the terminating NUL; with len 5 the
						// capacity is 6, and all five characters are copied.
						sb = new StringBuilder(len + 1);
						GetWindowText(hWnd,sb,sb.Capacity);

						wnd.Caption = sb.ToString();

						wnds.Add(wnd);
					}

				}

				hWnd = GetWindow(hWnd,GW_HWNDNEXT);
			}

			return (Window[])wnds.ToArray(typeof(Window));
		}

		/// <summary>
		/// Returns IntPtr.Zero both for a zero id and when no listed window belongs to the process,
		/// so callers cannot tell the two cases apart.
		/// </summary>
		public static IntPtr GetWindowForProcess( IntPtr processId )
		{
			if( processId != IntPtr.Zero )
			{
				Window[] wnds = EnumerateTopWindows();

				foreach(Window wnd in wnds)
				{
					IntPtr wndProcessId;

					GetWindowThreadProcessId(wnd.Handle,out wndProcessId);

					if( processId.ToInt64() == wndProcessId.ToInt64() )
					{
						return wnd.Handle;
					}
				}
			}

			return IntPtr.Zero;
		}

		public static bool ActivateWindow( IntPtr hWnd )
		{
			return SetForegroundWindow(hWnd);
		}
		#endregion

	}
	
	public class Window
	{
		public IntPtr		Handle;
		public string	Caption;

		public override string ToString()
		{
			return Caption;
		}
	}
}
