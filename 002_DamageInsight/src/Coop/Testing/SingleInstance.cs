using System;
using System.Runtime.InteropServices;

namespace DamageInsight.Coop.Testing
{
	/// <summary>
	/// A co-op test copy must start while the player's own copy is running, but the
	/// game lets only one instance run: it holds a named mutex whose name contains
	/// "SingleInstanceMutex". Closing every handle this process holds to that mutex
	/// lets a next copy start.
	/// </summary>
	internal static class SingleInstance
	{
		private const int ObjectNameInformation = 1;
		private const int ObjectTypeInformation = 2;
		/// <summary>
		/// One buffer serves both queries. A result larger than it gives a nonzero status, and that
		/// handle is skipped.
		/// </summary>
		private const int BufferSize = 2048;

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);

		[DllImport("ntdll.dll")]
		private static extern int NtQueryObject(IntPtr handle, int infoClass, IntPtr info, int length, out int returned);

		/// <summary>
		/// Closes every handle this process holds to the game's single-instance
		/// mutex. Returns the number closed. A failure is not fatal: a co-op test
		/// copy can still launch, it just may be turned away.
		/// </summary>
		public static int Release()
		{
			// These handles and ntdll exist only on Windows; elsewhere nothing is closed.
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return 0;
			int closed = 0;
			IntPtr buffer = IntPtr.Zero;
			try
			{
				buffer = Marshal.AllocHGlobal(BufferSize);
				// Handle values are multiples of four, starting at 4. Values from 0x20000 up are
				// not probed.
				for (int value = 4; value < 0x20000; value += 4)
				{
					IntPtr handle = new IntPtr(value);
					int returned;
					// Any status but success: no handle at that value in this process.
					if (NtQueryObject(handle, ObjectTypeInformation, buffer, BufferSize, out returned) != 0) continue;
					// "Mutant" is the kernel's type name for a mutex.
					if (Text(buffer) != "Mutant") continue;
					if (NtQueryObject(handle, ObjectNameInformation, buffer, BufferSize, out returned) != 0) continue;
					string name = Text(buffer);
					if (!IsSingleInstanceMutex(name)) continue;
					if (CloseHandle(handle))
					{
						closed++;
						Plugin.Log?.LogInfo("[CoopTest] Released Unity's single instance lock (" + name + "): the next copy can start.");
					}
				}
				if (closed == 0) Plugin.Log?.LogWarning("[CoopTest] Unity's single instance lock wasn't found: a second copy may not start.");
			}
			catch (Exception e)
			{
				Plugin.Log?.LogWarning("[CoopTest] Releasing the single instance lock failed: " + e.Message);
			}
			finally
			{
				if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
			}
			return closed;
		}

		public static bool IsSingleInstanceMutex(string name)
		{
			if (name == null) return false;
			return name.IndexOf("SingleInstanceMutex", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		// A UNICODE_STRING: Length, MaximumLength, then the buffer pointer at
		// pointer alignment.
		private static string Text(IntPtr info)
		{
			// Length counts bytes, so the character count is half: 40 bytes read as 20 characters.
			int length = (ushort)Marshal.ReadInt16(info);
			IntPtr text = Marshal.ReadIntPtr(info, IntPtr.Size);
			if (length <= 0 || text == IntPtr.Zero) return "";
			return Marshal.PtrToStringUni(text, length / 2);
		}
	}
}
