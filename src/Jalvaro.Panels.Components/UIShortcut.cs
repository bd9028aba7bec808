using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows;
using Native;

namespace Jalvaro.UI
{
	using Process = System.Diagnostics.Process;

	/// <summary>
	/// Represents a shortcut displayed in the shortcut bar.
	/// </summary>
	public class UIShortcut : INotifyPropertyChanged
	{
		/// <summary>
		/// Gets or sets whether this shortcut is marked as pinned.
		/// </summary>
		public bool IsPinned;

		/// <summary>
		/// Gets or sets whether the application was in the foreground when the mouse button went down.
		/// </summary>
		public bool WasForeground;

		#region Properties
		
		/// <summary>
		/// Gets a value indicating whether the associated application is currently running.
		/// </summary>
		public bool IsRunning { get; private set; }
		
		/// <summary>
		/// Gets a value indicating whether multiple instances of the associated application are currently running.
		/// </summary>
		public bool IsRunningMultiple { get; private set; }
		
		/// <summary>
		/// Gets a window information object of a running instance of the associated application.
		/// </summary>
		/// <param name="index">The index of the instance.</param>
		public IWindowInformation this[int index]
		{
			get
			{
				// Dictionary order is not guaranteed to match insertion order, so an index selects
				// an instance only for the current contents; any Add or Remove can change which
				// window a given index returns.
				Dictionary<IntPtr, IWindowInformation>.Enumerator _enumerator = runningInstances.GetEnumerator();
				
				// Walks forward index+1 steps. A negative index skips the loop and returns null,
				// and an index at or past the count also returns null, because Current is read
				// only when MoveNext is the step that reached the index.
				for (int _index = 0; _index <= index; _index++)
				{
					_enumerator.MoveNext();
					
					if (_index == index)
						return _enumerator.Current.Value;
				}
				
				return null;
			}
		}
		/// <summary>
		/// Gets the number of running instances.
		/// </summary>
		public int InstanceCount { get { return runningInstances.Count; } }

		/// <summary>
		/// Registers a new running instance of the associated application.
		/// </summary>
		public void Add(IWindowInformation windowInformation)
		{
			// Keyed by window handle, so adding the same window twice is ignored and the count
			// stays at one instance per handle.
			if (!runningInstances.ContainsKey(windowInformation.Handle))
				runningInstances.Add(windowInformation.Handle, windowInformation);
			
			if (!IsRunning)
			{
				IsRunning = true;
				OnPropertyChanged("IsRunning");
			}
			
			// Change events are raised only on a transition, so listeners see each flag flip once
			// rather than on every Add.
			if (!IsRunningMultiple && (runningInstances.Count > 1))
			{
				IsRunningMultiple = true;
				OnPropertyChanged("IsRunningMultiple");
			}
		}
		/// <summary>
		/// Unregisters a closing instance of the associated application.
		/// </summary>
		public void Remove(IWindowInformation windowInformation)
		{
			// Removing an unknown handle is a no-op, but the flag checks below still run against
			// the current count.
			runningInstances.Remove(windowInformation.Handle);
			
			if (0 == runningInstances.Count)
			{
				if (IsRunning)
				{
					IsRunning = false;
					OnPropertyChanged("IsRunning");
				}
			}
			else if ((1 == runningInstances.Count) && IsRunningMultiple)
			{
				IsRunningMultiple = false;
				OnPropertyChanged("IsRunningMultiple");
			}
		}

		private Dictionary<IntPtr, IWindowInformation> runningInstances = new Dictionary<IntPtr, IWindowInformation>();
		private string tip;
		/// <summary>
		/// Gets or sets the tooltip for the shortcut.
		/// </summary>
		public string ToolTip {
			get { return tip; }
			internal set
			{
				tip = value;
				OnPropertyChanged("ToolTip");
			}
		}
		
		private string fullPath;
		/// <summary>
		/// Gets the file path where the shortcut is stored.
		/// </summary>
		public string FullPath
		{
			get { return fullPath; }
			internal set			{
				fullPath = value;
			}
		}
		private string resolvedFullPath;
		/// <summary>
		/// Gets the path of the executable file.
		/// </summary>
		public string ResolvedFullPath
		{
			get { return resolvedFullPath; }
			internal set			{
				resolvedFullPath = value;
			}
		}
		
		private bool foreground;
		/// <summary>
		/// Gets or sets whether the associated application is currently in the foreground, in other words, active.
		/// </summary>
		public bool IsForeground {
			get { return foreground; }
			internal set
			{
				foreground = value;
				OnPropertyChanged("IsForeground");
			}
		}
		
		private BitmapSource image;
		/// <summary>
		/// Gets or sets the image which represents the shortcut.
		/// </summary>
		public BitmapSource ImageSource
		{
			get { return image; }
			set
			{
				image = value;
				OnPropertyChanged("ImageSource");
			}
		}
		
		private bool iconIsVisible;
		/// <summary>
		/// Gets a value indicating whether the icon is visible.
		/// </summary>
		internal bool IconIsVisible { get { return iconIsVisible; } set { iconIsVisible = value; } }
		
		#endregion Properties
		
		public UIShortcut(string fullPath, bool isPinned)
		{
			IsPinned = isPinned;
			
			FullPath = fullPath;
			ResolvedFullPath = Resolve(FullPath);
			
			IntPtr _icon = IntPtr.Zero;
			
			try
			{
				_icon = Shell.GetIcon(FullPath, false);
				
				if (IntPtr.Zero != _icon)
					ImageSource = Imaging.CreateBitmapSourceFromHIcon(_icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			catch
			{ }
			finally
			{
				// The icon handle is destroyed even when creating the bitmap fails, so the native
				// handle is released on every path once it is non-zero.
				if (IntPtr.Zero != _icon)
					try
				{
					Shell.DestroyIcon(_icon);
				}
				catch { }
			}
		}
		
		/// <summary>
		/// Resolve path to executable file from shortcut.
		/// </summary>
		public static string Resolve(string fullPath)
		{
			string path = string.Empty;
			
			try
			{
				string _directory = Path.GetDirectoryName(fullPath);
				string _filename = Path.GetFileName(fullPath);
				
				// Shell32 is created late-bound from its CLSID, so the COM object is resolved from
				// the registry at run time. Any failure here, such as a file that is not a link,
				// falls through to the catch.
				Shell32.Shell shell = (Shell32.Shell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(@"13709620-C279-11CE-A49E-444553540000")));
				Shell32.Folder folder = shell.NameSpace(_directory);
				Shell32.FolderItem folderItem = folder.ParseName(_filename);
				
				if (null != folderItem)
				{
					Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
					path = link.Path;
					
					// When the link has no target path, the item's own path is used instead.
					if (string.IsNullOrEmpty(path))
					{
						path = folderItem.Path;
						folderItem = link.Target;
					}
				}
			}
			catch { }
			
			// An empty or failed resolution returns the input path unchanged, so callers always
			// receive a usable path.
			if (string.IsNullOrEmpty(path))
				path = fullPath;
			
			return path;
		}
		
		public static void CreateShortcut(string programPath)
		{
			string _emptyShortcutPath = null;
			try
			{
				string _shortcutsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Jalvaro\Shortcuts");
				string _programFilename = Path.GetFileNameWithoutExtension(programPath);
				// The shortcut name is the program's file name without its extension, so two
				// programs with the same file name map to the same .lnk.
				string _shortcutPath = Path.Combine(_shortcutsPath, _programFilename) + ".lnk";
				
				// An empty file must exist before the shell can parse it as a link item; the shell
				// object then fills in the target and icon and saves over it.
				File.WriteAllBytes(_shortcutPath, new byte[0]);
				_emptyShortcutPath = _shortcutPath;
				
				Shell32.Shell shell = (Shell32.Shell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid(@"13709620-C279-11CE-A49E-444553540000")));
				Shell32.Folder folder = shell.NameSpace(_shortcutsPath);
				Shell32.FolderItem folderItem = folder.Items().Item(_programFilename + ".lnk");
				Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
				
				link.Path = programPath;
				link.SetIconLocation(programPath, 0);
				link.Save(_shortcutPath);
			}
			catch
			{
				// A failed step deletes the empty link file it left, so no broken pinned entry
				// appears and the program stays unpinned.
				if (null != _emptyShortcutPath)
					try { File.Delete(_emptyShortcutPath); } catch { }
			}
		}
		
		#region INotifyPropertyChanged Members

		private PropertyChangedEventHandler PropertyChangedEvent;
		public event PropertyChangedEventHandler PropertyChanged {
			add
			{
				PropertyChangedEventHandler _handler = PropertyChangedEvent;
				PropertyChangedEventHandler _handler2;
				// Compare-and-swap loop: it retries until no other thread has replaced the
				// delegate between the read and the write, so subscriptions made at the same time
				// are not lost.
				do
				{
					_handler2 = _handler;
					PropertyChangedEventHandler _handler3 = (PropertyChangedEventHandler)Delegate.Combine(_handler2, value);
					_handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref PropertyChangedEvent, _handler3, _handler2);
				}
				while (_handler != _handler2);
			}
			remove
			{
				PropertyChangedEventHandler _handler = PropertyChangedEvent;
				PropertyChangedEventHandler _handler2;
				do
				{
					_handler2 = _handler;
					PropertyChangedEventHandler _handler3 = (PropertyChangedEventHandler)Delegate.Remove(_handler2, value);
					_handler = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref PropertyChangedEvent, _handler3, _handler2);
				}
				while (_handler != _handler2);
			}
		}
		
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler _handler = PropertyChangedEvent;
			if (null != _handler)
			{
				PropertyChangedEventArgs _args = new PropertyChangedEventArgs(propertyName);
				// Each handler is invoked separately and its exceptions are swallowed, so one
				// failing subscriber cannot stop the others or the caller.
				foreach (PropertyChangedEventHandler handlerItem in _handler.GetInvocationList())
				{
					try
					{
						handlerItem(this, _args);
					}
					catch { }
				}
			}
		}
		
		#endregion INotifyPropertyChanged Members
		
		#region Methods
		
		/// <summary>
		/// Refreshes the component.
		/// </summary>
		public void Update()
		{ }
		
		#endregion Methods
		
		#region ContextMenu Actions
		
		/// <summary>
		/// Opens shortcut file.
		/// </summary>
		public void Run()
		{
			if (@"X:\Windows\System32\explorer.exe" == ResolvedFullPath)
				Process.Start(@"explorer.exe");
			else
				Process.Start(FullPath);
		}
		
		public void PinUnpin()
		{
			// A pinned shortcut is unpinned by deleting its link file; unpinned ones get a new
			// link in the shortcuts folder pointing at the resolved target.
			if (IsPinned)
				File.Delete(FullPath);
			else
				CreateShortcut(ResolvedFullPath);
		}
		
		public void Close()
		{
			// Posts WM_SYSCOMMAND with SC_CLOSE to every tracked window, the same request as the
			// window's close button, so each application may still prompt or refuse without
			// blocking this thread until its prompt is answered.
			foreach (IntPtr item in runningInstances.Keys)
				User32.PostMessage(item, User32.WM_SYSCOMMAND, (IntPtr)0xF060, IntPtr.Zero);
		}
		#endregion ContextMenu Actions
	}
}
