using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace Evritra.MetricCollectionSDK.Services
{
	// This class encapsulates native calls to interact with UI windows, user names
	// and the system firmware tables
	internal static class SafeNativeMethods
	{
		internal const int WM_CLOSE = 0x10;
		#region WinAPI - User32.dll

		[DllImport("user32.dll", EntryPoint = "SendMessage")]
		internal extern static IntPtr SendMessage( IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam );
		
		[DllImport("user32.dll", EntryPoint = "FindWindow")]
		internal extern static IntPtr FindWindow( String lpClassName,  String lpWindowName );

		#endregion		

		#region WinAPI - secur32.dll	
		
		[DllImport("secur32.dll", CharSet = CharSet.Auto)]
		internal extern static int GetUserNameEx( int nameFormat, StringBuilder userName, ref uint userNameSize);
		
		#endregion
		
		#region WinAPI - kernel32.dll - system info table

        internal const uint RSMB = 0x52534D42;
		
		[DllImport("kernel32.dll")]
		internal extern static uint GetSystemFirmwareTable(
			[In] uint signature, 
			[In] uint tableID,
			[Out] IntPtr buffer,
			[In] uint bufferSize
			);
			
		
		/// <summary>
		/// Returns the raw SMBIOS structure table without its header, or null on any failure or
		/// empty table.
		/// </summary>
		internal static byte[] ReadSMBiosTable()
		{
			byte[] rawData = null;

			IntPtr buffer = IntPtr.Zero;
			try
			{
				// query the size of the RSMB system firmware table
				uint tableSize = SafeNativeMethods.GetSystemFirmwareTable(
					RSMB, 
					0, 
					IntPtr.Zero, 
					0 );

				// The first call with a null buffer only reports the size needed.
				if (0 < tableSize)
				{	
					// Allocate a data buffer for receiving the data
					buffer = Marshal.AllocHGlobal( ( int )tableSize );

					// Ask GetSystemFirmwareTable for the unprocessed raw SMBIOS firmware table data
					uint size = SafeNativeMethods.GetSystemFirmwareTable(
						RSMB, 
						0,
						buffer, 
						tableSize );

					// A size different from the first answer means the table changed or the buffer
					// did not fit, so nothing is returned.
					if (0 < size && tableSize == size)
					{
						// success - copy result to a new byte[] and return it
						rawData = new byte[ ( int )tableSize - 8 ];

						// make an IntPtr to the start of the SMBIOS table (8 bytes by table header)
						IntPtr p = new IntPtr( buffer.ToInt64() + 8 );

						// copy the result to the data buffer and return it. This leaves the original intact
						Marshal.Copy( p, rawData, 0, ( int )tableSize - 8 );
					}

					Marshal.FreeHGlobal( buffer );
					// Zeroed so the finally block does not free the buffer a second time.
					buffer = IntPtr.Zero;
				}
			}
			catch
			{
				// If something fails, we'll just return null buffer to caller
				rawData = null;
			}
			finally
			{
				try
				{
					// if buffer was not a nullptr, need to free it
					if ( IntPtr.Zero != buffer )
					{
						Marshal.FreeHGlobal( buffer );
						buffer = IntPtr.Zero;
					}
				}
				catch
				{
				}
			}

			return rawData;
		}
		#endregion
	}
}
