using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using Native;

namespace Jalvaro.UI
{
	using Process = System.Diagnostics.Process;

	/// <summary>
	/// What happened to a top-level window reported by WindowMonitor.
	/// </summary>
	public enum WindowAction
	{
		CreatedWindow,
		TitleChanged,
		ActivatedWindow,
		ClosedWindow
	}

	public delegate void WindowMonitorDelegate(IntPtr hWnd, WindowAction action, IWindowInformation windowInformation);

	/// <summary>
	/// A top-level window as it was last reported. A closed window keeps the values it had.
	/// </summary>
	public interface IWindowInformation
	{
		IntPtr Handle { get; }
		string Title { get; }
		string ClassName { get; }
		WindowProcessInfo ProcessInfo { get; }
	}

	/// <summary>
	/// The process that owns a window, and the full path of its program file.
	/// </summary>
	public class WindowProcessInfo
	{
		public Process Process { get; private set; }
		public string FullPath { get; private set; }

		public WindowProcessInfo(Process process, string fullPath)
		{
			Process = process;
			FullPath = fullPath;
		}
	}

	/// <summary>
	/// Reports the top-level windows that the shell shows in its task bar: created, retitled,
	/// activated and closed, through the shell hook. A new subscriber first gets CreatedWindow for
	/// every such window already open. Events arrive on the thread that made the first
	/// subscription.
	/// </summary>
	public static class WindowMonitor
	{
		private const int HSHELL_WINDOWCREATED = 1;
		private const int HSHELL_WINDOWDESTROYED = 2;
		private const int HSHELL_WINDOWACTIVATED = 4;
		private const int HSHELL_REDRAW = 6;
		private const int HSHELL_RUDEAPPACTIVATED = 0x8004;
		private const int WS_EX_TOOLWINDOW = 0x00000080;
		private const uint GW_OWNER = 4;

		private static WindowMonitorDelegate events;
		private static HwndSource hookWindow;
		private static int shellHookMessage;
		private static Dictionary<IntPtr, WindowInformation> windows = new Dictionary<IntPtr, WindowInformation>();

		public static event WindowMonitorDelegate Events
		{
			add
			{
				if (null == events)
				{
					Start();
				}
				events += value;
				foreach (WindowInformation window in windows.Values)
				{
					value(window.Handle, WindowAction.CreatedWindow, window);
				}
			}
			remove
			{
				events -= value;
				if (null == events && null != hookWindow)
				{
					Stop();
				}
			}
		}

		private class WindowInformation : IWindowInformation
		{
			public IntPtr Handle { get; set; }
			public string Title { get; set; }
			public string ClassName { get; set; }
			public WindowProcessInfo ProcessInfo { get; set; }
		}

		private static void Start()
		{
			hookWindow = new HwndSource(new HwndSourceParameters("WindowMonitor") { WindowStyle = 0 });
			hookWindow.AddHook(WndProc);
			shellHookMessage = RegisterWindowMessage("SHELLHOOK");
			RegisterShellHookWindow(hookWindow.Handle);

			EnumWindows((hWnd, lParam) =>
			{
				if (IsWindowVisible(hWnd) && IntPtr.Zero == GetWindow(hWnd, GW_OWNER) && 0 == (User32.GetWindowLong(hWnd, (int)User32.WindowLongFlags.GWL_EXSTYLE) & WS_EX_TOOLWINDOW))
				{
					Add(hWnd);
				}
				return true;
			}, IntPtr.Zero);
		}

		private static void Stop()
		{
			DeregisterShellHookWindow(hookWindow.Handle);
			hookWindow.Dispose();
			hookWindow = null;
			windows.Clear();
		}

		private static WindowInformation Add(IntPtr hWnd)
		{
			WindowInformation window = Read(hWnd);
			if (null != window)
			{
				windows[hWnd] = window;
			}
			return window;
		}

		/// <summary>
		/// Null when the window's process can no longer be found.
		/// </summary>
		private static WindowInformation Read(IntPtr hWnd)
		{
			uint processId;
			User32.GetWindowThreadProcessId(hWnd, out processId);
			try
			{
				Process process = Process.GetProcessById((int)processId);
				return new WindowInformation { Handle = hWnd, Title = GetTitle(hWnd), ClassName = GetClassName(hWnd), ProcessInfo = new WindowProcessInfo(process, GetFullPath(processId)) };
			}
			catch
			{
				return null;
			}
		}

		private static string GetTitle(IntPtr hWnd)
		{
			StringBuilder text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
			GetWindowText(hWnd, text, text.Capacity);
			return text.ToString();
		}

		private static string GetClassName(IntPtr hWnd)
		{
			StringBuilder text = new StringBuilder(256);
			GetClassName(hWnd, text, text.Capacity);
			return text.ToString();
		}

		/// <summary>
		/// Works for elevated processes and for processes of the other bitness too, unlike
		/// Process.MainModule. Empty when the process cannot be opened.
		/// </summary>
		private static string GetFullPath(uint processId)
		{
			IntPtr hProcess = User32.OpenProcess(User32.ProcessAccessFlags.QueryLimitedInformation, false, (int)processId);
			if (IntPtr.Zero == hProcess)
			{
				return string.Empty;
			}
			try
			{
				StringBuilder path = new StringBuilder(1024);
				int size = path.Capacity;
				return QueryFullProcessImageName(hProcess, 0, path, ref size) ? path.ToString() : string.Empty;
			}
			finally
			{
				User32.CloseHandle(hProcess);
			}
		}

		private static void Publish(WindowAction action, WindowInformation window)
		{
			WindowMonitorDelegate handler = events;
			if (null != handler && null != window)
			{
				handler(window.Handle, action, window);
			}
		}

		private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (msg != shellHookMessage)
			{
				return IntPtr.Zero;
			}

			WindowInformation window;
			switch (wParam.ToInt32())
			{
				case HSHELL_WINDOWCREATED:
					Publish(WindowAction.CreatedWindow, Add(lParam));
					break;
				case HSHELL_REDRAW:
					// Only a real change of title is reported; the shell also redraws for flashing.
					if (windows.TryGetValue(lParam, out window))
					{
						string title = GetTitle(lParam);
						if (title != window.Title)
						{
							window.Title = title;
							Publish(WindowAction.TitleChanged, window);
						}
					}
					break;
				case HSHELL_WINDOWACTIVATED:
				case HSHELL_RUDEAPPACTIVATED:
					if (!windows.TryGetValue(lParam, out window))
					{
						window = Read(lParam);
					}
					Publish(WindowAction.ActivatedWindow, window);
					break;
				case HSHELL_WINDOWDESTROYED:
					// The window is gone: its last known title, class and process are reported.
					if (windows.TryGetValue(lParam, out window))
					{
						windows.Remove(lParam);
						Publish(WindowAction.ClosedWindow, window);
					}
					break;
			}
			return IntPtr.Zero;
		}

		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport("user32.dll")]
		private static extern int GetWindowTextLength(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int RegisterWindowMessage(string lpString);

		[DllImport("user32.dll")]
		private static extern bool RegisterShellHookWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool DeregisterShellHookWindow(IntPtr hWnd);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern bool QueryFullProcessImageName(IntPtr hProcess, int dwFlags, StringBuilder lpExeName, ref int lpdwSize);
	}
}
