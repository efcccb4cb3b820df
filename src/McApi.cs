/*
 * Declares the cdecl entry points of the native McDevice library and wraps executeCmp so that
 * callers work with managed CmpCommand arrays instead of unmanaged buffers. executeCmpCommands
 * copies each command's bytes into unmanaged memory and calls executeCmp. It then frees that
 * buffer, copies the response bytes back into a managed array and hands the native response to
 * freeCmp. A nonzero result from the device stops the loop and is returned as is.
 */
using System;
using System.Runtime.InteropServices;

namespace RootPaApp
{
	// the native calls of the MC-API, in the device library that DependencyInstallation installs
	// beside RootPaApp.exe; each returns a CommandResult value
	static class McApi
	{
		private const string Library = "McDevice";

		/// <summary>
		/// The Cdecl attribute lets the native library call this delegate; provision takes it and
		/// passes each provisioning state, error code and trustlet pointer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void ProvisioningCallback(ProvisioningState state, int error, IntPtr tltInfo);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int getVersion(out mcVersionInfo_t version);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int getSuid(out mcSuid_t suid);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int getRootContainerState(out mcContainerState_t state);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int getSpContainerStructure(uint spid, out SpContainerStructure cs);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		private static extern int executeCmp(ref CmpMessage command, out CmpMessage response);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		private static extern void freeCmp(ref CmpMessage response);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int setSeAddress(string address);

		[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
		public static extern int provision(uint spid, ProvisioningCallback callback);

		// runs each command on the device and gives the responses in the same order
		public static int executeCmpCommands(CmpCommand[] commands, out CmpCommand[] responses)
		{
			// If a later command fails, the entries already filled stay set and the rest stay
			// null; a failure at index 1 of 3 leaves only responses[0] set.
			responses = new CmpCommand[commands.Length];
			for (int i = 0; i < commands.Length; i++)
			{
				byte[] content = commands[i].contentP;
				CmpMessage command = new CmpMessage { length = (uint)content.Length, contentP = Marshal.AllocHGlobal(content.Length), hdr = commands[i].hdr };
				Marshal.Copy(content, 0, command.contentP, content.Length);
				CmpMessage response;
				int ret = executeCmp(ref command, out response);
				// The command buffer is freed before the result is checked, so it is released on
				// both success and failure.
				Marshal.FreeHGlobal(command.contentP);
				if (ret != 0)
				{
					return ret;
				}
				// The response bytes must be copied out before freeCmp releases the native
				// response.
				responses[i] = new CmpCommand { length = response.length, contentP = new byte[response.length], hdr = response.hdr };
				Marshal.Copy(response.contentP, responses[i].contentP, 0, (int)response.length);
				freeCmp(ref response);
			}
			return 0;
		}
	}
}
