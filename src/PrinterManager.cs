using System;
using System.Diagnostics;
using System.IO; //Added for file info
using System.Runtime.InteropServices;
using Microsoft.Win32;
			

namespace UsbCleanDll
{
	/// <summary>
	/// This class is reponsible for handling the delete of printer queue
	/// It uses a combination of PInvoked functions and rundll32 to remove
	/// the printers
	/// </summary>
	internal class PrinterManager
	{

		/// <summary>
		/// Structure declaration for PrinterInfo 2 which is used to store information for 
		/// one printer.  This is the attributes which are set when the printer is found.
		/// 
		/// This is used only by the EnumPrinters API
		/// </summary>
		public struct PRINTER_INFO_2 
		{
			/// <summary>
			/// Field order and types mirror the native PRINTER_INFO_2 layout; DeletePrinters reads
			/// the buffer by raw offsets instead of through this struct.
			/// </summary>
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pServerName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pPrinterName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pShareName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pPortName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDriverName;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pComment;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pLocation;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDevMode;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pSepFile;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pPrintProcessor;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDatatype;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pParameters;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pSecDesc;
			[MarshalAs(UnmanagedType.I4)]
			public int Attributes;
			[MarshalAs(UnmanagedType.I4)]
			public int Priority;
			[MarshalAs(UnmanagedType.I4)]
			public int DefaultPriority;
			[MarshalAs(UnmanagedType.I4)]
			public int StartTime;
			[MarshalAs(UnmanagedType.I4)]
			public int Status;
			[MarshalAs(UnmanagedType.I4)]
			public int cJobs;
			[MarshalAs(UnmanagedType.I4)]
			public int AveragePPM;
		}

		/// <summary>
		/// This enum defines the type of printers to enumerate. This is used in the 
		/// first argument of the EnumPrinters function.
		/// 
		/// Here we use only the PRINTER_ENUM_LOCAL since we need to
		/// go and delete printers on this system only
		/// 
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms536400.aspx
		/// </summary>
		public const int PRINTER_ENUM_LOCAL=2;

		/// <summary>
		/// This Win32 call opens a named printer, and 
		/// returns a handle to the printer.
		/// 
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms535191.aspx
		/// </summary>
		[DllImport("winspool.drv", CharSet=CharSet.Unicode, EntryPoint="OpenPrinter", ExactSpelling=false, CallingConvention=CallingConvention.StdCall)]
		public static extern long OpenPrinter(string pPrinterName, ref IntPtr phPrinter, int pDefault);

		/// <summary>
		/// This Win32 API marks a printer for deletion; the printer
		/// is deleted when the last handle to the given printer is closed
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms536425.aspx
		/// </summary>
		[DllImport("winspool.drv", CharSet=CharSet.Unicode, EntryPoint="DeletePrinter", ExactSpelling=false, CallingConvention=CallingConvention.StdCall)]
		public static extern long DeletePrinter (IntPtr phPrinter);
		
		/// <summary>
		/// This Win32 API closes a printer or stops references to it
		/// 
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms534611.aspx
		/// </summary>
		[DllImport("winspool.drv", CharSet=CharSet.Unicode, EntryPoint="ClosePrinter", ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern long ClosePrinter (IntPtr hPrinter); 

		/// <summary>
		/// Windows Api to get printer data.
		/// 
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms535281.aspx
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Ansi ,SetLastError = true)]
		private static extern uint GetPrinterDataEx(IntPtr hPrinter, string pKeyName, string pValueName, 
							out uint pType, Byte[] pData, uint nSize, out uint pcbNeeded);

		/// <summary>
		/// Win32 API to enumerate printers
		/// 
		/// Refer: http://msdn2.microsoft.com/en-us/library/ms533822.aspx for more details
		/// </summary>
		[DllImport("winspool.drv", CharSet = CharSet.Ansi, SetLastError = true)]
		private static extern Int32 EnumPrinters(Int32 Flags, String Name, Int32 Level, 
												 IntPtr pPrinterEnum, Int32 cbBuf, out Int32 pcbNeeded, 
												 out Int32 pcReturned);

		/// <summary>
		/// Deletes all printers having their Port Name begin with USB, and their
		/// Driver Name being either CSeries, Cognitive or Tally
		/// </summary>
		/// <returns></returns>
		public static bool DeletePrinters()
		{
			int needed;
			int returned;

			Console.WriteLine("DeletePrinters");
			// First call passes a null buffer of size zero only to learn the byte count needed;
			// its return value is ignored.
			EnumPrinters(PRINTER_ENUM_LOCAL, "", 2, IntPtr.Zero, 0, out needed, out returned);

			// No bytes needed means no local printers, so nothing is allocated and false is
			// returned.
			if (needed <= 0)
			{
				return false;
			}

			IntPtr pAddr  = Marshal.AllocCoTaskMem(needed);
			// The size returned by the first call is passed back as the buffer size; if a printer
			// is added in between, this call fails and the loop is skipped.
			int res = EnumPrinters(PRINTER_ENUM_LOCAL, "", 2, pAddr, needed,
								   out needed, out returned);

			if(res != 0)
			{
				for(int i=0; i<returned; i++)
				{
					// A record is 13 pointers then 8 four-byte fields, with name, port and driver as
					// the 2nd, 4th and 5th pointers: 84 bytes with 32-bit pointers, 136 with 64-bit.
					int size = 13*IntPtr.Size + 8*4;
					IntPtr tempPointer = Marshal.ReadIntPtr(pAddr, i*size+3*IntPtr.Size);
					// EnumPrinters is bound with CharSet.Ansi, so the strings are read back as
					// ANSI.
					String port = Marshal.PtrToStringAnsi(tempPointer);
					tempPointer = Marshal.ReadIntPtr(pAddr, i*size+4*IntPtr.Size);
					String driver = Marshal.PtrToStringAnsi(tempPointer);
					tempPointer = Marshal.ReadIntPtr(pAddr, i*size+IntPtr.Size);
					String name = Marshal.PtrToStringAnsi(tempPointer);

					// Deletion is done by an external process per match, so the buffer stays valid
					// while the loop goes on.
					if(IsOneOfOurPrinters(name, port, driver))
						DeletePrinter(name);
				}
			}
			// Reached whether or not the second call succeeded, so the buffer is always freed.
			Marshal.FreeCoTaskMem(pAddr);
			return true;
		}

		/// <summary>
		/// Checks if the printer is one of the printers we want to remove
		/// </summary>
		/// <param name="name">printer name</param>
		/// <param name="port">port name</param>
		/// <param name="driver">driver name</param>
		/// <returns></returns>
		private static bool IsOneOfOurPrinters(string name, string port, string driver)
		{
			// Both conditions must hold: a USB port and a driver name with one of the listed
			// prefixes. The prefix match is case-sensitive.
			if(port.StartsWith("USB"))
			{
				if(driver.StartsWith("Cognitive") || driver.StartsWith("CSeriesU") || 
				   driver.StartsWith("BraviVel 7005") || driver.StartsWith("BraviVel 7006") ||
				   driver.StartsWith("BraviVel 7008") || driver.StartsWith("Tally Weltanex 7005") ||
				   driver.StartsWith("Tally Weltanex 7006") || driver.StartsWith("Tally Weltanex 7008")  )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes the printer queue given the name of the printer
		/// </summary>
		/// <param name="name">Printer Name</param>
		private static bool DeletePrinter(string name)
		{
			Console.WriteLine("DeletePrinter");
			string cmdLine = "printui.dll, PrintUIEntry /dl /n \"" ;
			// Double quotes are stripped from the name so it cannot end the quoted /n argument
			// early; a null name gives an empty quoted name.
			cmdLine += (name ?? "").Replace("\"", "");
			cmdLine += "\"";
			ProcessStartInfo procStartInfo = new ProcessStartInfo("rundll32.exe");
			procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			procStartInfo.Arguments = cmdLine;
			// The rundll32 process is started and not waited for, so true means only that it
			// launched, not that the queue is gone.
			Process process = Process.Start(procStartInfo);
			if(null == process)
				return false;
			else
			{
				process.Dispose();
				return true;
			}
		}
	}
}
