using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Native {
  // ReSharper disable InconsistentNaming
  /// <summary>
  /// Wrapper class for a multitude of Kernel32.dll calls.
  /// Use this class as an entry point for all Native function calls.
  /// </summary>
  public static class Kernel32 {
    /// <summary>
    /// Passed to AttachConsole to attach to the console of the parent process; it is the all-ones
    /// value of a 32-bit unsigned integer.
    /// </summary>
    public const uint ATTACH_PARENT_PROCESS = 0xffffffffU;    

    /// <summary>
    /// Bit values of the FormatMessage dwFlags parameter; they are combined with | and cast to uint
    /// when passed.
    /// </summary>
    [Flags]
    private enum FormatFlags {
      AllocateBuffer = 0x00000100,
      IgnoreInserts = 0x00000200,
      FromString = 0x00000400,
      FromHmodule = 0x00000800,
      FromSystem = 0x00001000,
      ArgumentArray = 0x00002000
    }

    /// <summary>
    /// Attaches a console to the calling process.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    public static extern bool AttachConsole(uint dwProcessId);

    /// <summary>
    /// Retrieves the window handle used by the console associated with the calling process.
    /// </summary>
    /// <returns>
    /// If the function succeeds, the return value is a handle to the window used by the console
    /// associated with the calling process. 
    /// If the function fails, the return value is NULL.
    /// </returns>
    [DllImport("kernel32", SetLastError = false)]
    public static extern IntPtr GetConsoleWindow();

    /// <summary>
    /// Initializes a new console for the current process.
    /// </summary>
    /// <returns>If the function succeeds, the return value is true.
    /// If the function fails, the return value is false. To get extended error information, call GetLastError.</returns>
    [DllImport("kernel32", SetLastError = true)]
    public static extern bool AllocConsole();

    /// <summary>
    /// Detach the process from attached console.
    /// </summary>
    /// <returns>If the function succeeds, the return value is true.
    /// If the function fails, the return value is false. To get extended error information, call GetLastError.</returns>
    [DllImport("kernel32", SetLastError = true)]
    public static extern bool FreeConsole();

    /// <summary>
    /// Get the last system error code.
    /// </summary>
    /// <returns>
    /// The return value is the calling thread's last-error code value. 
    /// The Return Value section of the documentation for each function that sets the last-error code notes the conditions under 
    /// which the function sets the last-error code. 
    /// Most functions that set the thread's last-error code set it when they fail. 
    /// However, some functions also set the last-error code when they succeed. 
    /// If the function is not documented to set the last-error code, the value returned by this function is simply the most recent 
    /// last-error code to have been set; some functions set the last-error code to 0 on success and others do not.
    /// </returns>
    [DllImport("kernel32.dll")]
    public static extern uint GetLastError();

    //http://msdn.microsoft.com/en-us/library/windows/desktop/ms679351(v=vs.85).aspx
    /// <summary>
    /// Formats a message string.
    /// </summary>
    /// <param name="dwFlags">Is an unsigned integer that contains formatting options, and how to interpret the lpSource parameter.</param>
    /// <param name="lpSource">Is an optional parameter.<br/>
    /// If FORMAT_MESSAGE_FROM_HMODULE or FORMAT_MESSAGE_FROM_STRING is set, this parameter specifies a module handle containing the message-table resource(s) to search.<br/>
    /// If this parameter is NULL, the function searches the system message-table resource(s) for the requested message.<br/>
    /// If FORMAT_MESSAGE_FROM_HMODULE is set and this parameter is NULL, the function searches the system message table resource(s) for the message ID that corresponds to the value of dwMessageId.
    /// </param>
    /// <param name="dwMessageId">Specifies the requested message. If FORMAT_MESSAGE_FROM_STRING is set, this parameter is ignored.</param>
    /// <param name="dwLanguageId">Specifies the language identifier for the requested message. If FORMAT_MESSAGE_FROM_STRING is set, this parameter is ignored.</param>
    /// <param name="lpBuffer">A pointer to a buffer that receives the null-terminated string that specifies the formatted message.<br/>
    /// If dwFlags includes FORMAT_MESSAGE_ALLOCATE_BUFFER, the function allocates a buffer large enough to hold the formatted message, and 
    /// places a pointer to the allocated buffer at the address specified by lpBuffer.
    /// The nSize parameter specifies the minimum number of TCHARs to allocate for an output message buffer. 
    /// The caller should use the LocalFree function to free the buffer when it is no longer needed. 
    /// </param>
    /// <param name="nSize">If the FORMAT_MESSAGE_ALLOCATE_BUFFER flag is not set, this parameter specifies the maximum number of TCHARs that can be stored in the output buffer.
    /// If FORMAT_MESSAGE_ALLOCATE_BUFFER is set, this parameter specifies the minimum number of TCHARs to allocate for an output message buffer. </param>
    /// <param name="Arguments">An array of values that are used as insert values in the formatted message. A %1 in the format string indicates the first value in the Arguments array;
    /// a %2 indicates the second argument; and so on.</param>
    /// <returns>If the function succeeds, the return value is the number of TCHARs stored in the output buffer, excluding the terminating null character.
    /// If the function fails, the return value is zero.To get extended error information, call GetLastError.</returns>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public static extern UInt32 FormatMessage(UInt32 dwFlags, string lpSource, UInt32 dwMessageId, UInt32 dwLanguageId, out IntPtr lpBuffer, UInt32 nSize, string[] Arguments);

    /// <summary>
    /// Call this straight after the failing native call, since later calls on the same thread can
    /// overwrite the last-error code.
    /// </summary>
    public static string GetLastErrorString() {
      return GetErrorString((uint)Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Returns an empty string for error 0 and when the system has no text for the code; otherwise
    /// e.g. 5 gives "0x00000005 - " followed by the system message.
    /// </summary>
    public static string GetErrorString(uint error) {
      string msg = string.Empty;
      if(error != 0) {
        IntPtr buffer;
        // IgnoreInserts is needed because no Arguments array is passed, so %1-style inserts in
        // system messages stay literal; AllocateBuffer lets the system size the buffer, which is
        // why nSize is 0.
        FormatFlags flags = FormatFlags.AllocateBuffer | FormatFlags.IgnoreInserts | FormatFlags.FromSystem;

        // Language id 0 lets the system pick the message language; the return value is ignored and
        // failure is detected through a zero buffer instead.
        FormatMessage((uint)flags, null, error, 0, out buffer, 0, null);

        // The buffer stays IntPtr.Zero when no message was produced, so nothing is formatted or
        // freed in that case.
        if(buffer != IntPtr.Zero) {
          // X8 pads the code to eight hex digits, matching the usual form of system error codes.
          msg = string.Format(CultureInfo.CurrentCulture, "0x{0:X8} - {1}", error, Marshal.PtrToStringAuto(buffer));
          Marshal.FreeHGlobal(buffer);
        }
      }

      return msg;
    }
  }
  // ReSharper restore InconsistentNaming
}
