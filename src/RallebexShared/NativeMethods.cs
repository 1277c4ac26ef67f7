/*
 * Gives managed code a direct P/Invoke path for starting a process. The startup, security and
 * result structures are laid out sequentially, in the field order Win32 expects.
 */
using System;
using System.Runtime.InteropServices;

namespace RallebexShared
{
	/// <summary>
	/// kernel32's CreateProcess with the same signature and structures as MSBuild's own
	/// declaration, since NetHookHelper.CreateProcess takes the place of MSBuild's method.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// SetLastError lets a caller read the Win32 error with Marshal.GetLastWin32Error after a
		/// false return. CharSet.Unicode binds the wide CreateProcessW entry point.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CreateProcess(
			string lpApplicationName,
			string lpCommandLine,
			ref SECURITY_ATTRIBUTES lpProcessAttributes,
			ref SECURITY_ATTRIBUTES lpThreadAttributes,
			[In, MarshalAs(UnmanagedType.Bool)] bool bInheritHandles,
			uint dwCreationFlags,
			IntPtr lpEnvironment,
			string lpCurrentDirectory,
			[In] ref STARTUP_INFO lpStartupInfo,
			out PROCESS_INFORMATION lpProcessInformation);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct STARTUP_INFO
		{
			/// <summary>
			/// Win32 requires cb to hold the size of this structure before the call.
			/// </summary>
			public int cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public int dwX;
			public int dwY;
			public int dwXSize;
			public int dwYSize;
			public int dwXCountChars;
			public int dwYCountChars;
			public int dwFillAttribute;
			public int dwFlags;
			public short wShowWindow;
			public short cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SECURITY_ATTRIBUTES
		{
			public int nLength;
			public IntPtr lpSecurityDescriptor;
			public int bInheritHandle;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PROCESS_INFORMATION
		{
			/// <summary>
			/// Win32 returns open process and thread handles here, which the caller must close.
			/// </summary>
			public IntPtr hProcess;
			public IntPtr hThread;
			public int dwProcessId;
			public int dwThreadId;
		}
	}
}
