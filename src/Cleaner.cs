using System;

namespace UsbCleanDll
{
	/// <summary>
	/// Top level single-method entrypoint to clean the print queue when required
	/// </summary>
	public class Cleaner
	{
		/// <summary>
		/// This is the top level routine in the Usb Cleaning system. It deletes printer queues,
		/// USB device entries linked to printers, left-over printer drivers (including those left over
		/// from generic windows drivers).
		/// 
		/// The routine also removes any signs in the registry
		/// which would trick the spooler/language monitor into using a language monitor which is
		/// normally set with a printer queue but has been deleted.
		/// 
		/// In addition the clean routine sets or clears the flags that make Windows ignore the
		/// printer serial numbers
		/// </summary>
		public static void Go(bool ignore)
		{
			// Each step has its own try block so a failure in one step still lets the later steps
			// run; errors are only reported to the console, never rethrown.
			try 
			{
				// Queues are removed first so the registry, monitor and INF steps below work on
				// entries no longer held by a live queue.
				Sweeper.DeletePrinters();
			}
			catch (Exception)
			{
				Console.WriteLine("There might be some problem deleting printers");
			}
			try 
			{
				Sweeper.DeleteRegistryItems();
			}
			catch (Exception)
			{
				Console.WriteLine("There might be problems deleting registry");
			}
			try 
			{
				Sweeper.DeleteLanguageMonitors();
			}
			catch (Exception)
			{
				Console.WriteLine("There might be problems deleting language monitors");
			}
			try 
			{
				Sweeper.DeleteInfFiles();
			}
			catch (Exception)
			{
				Console.WriteLine("There might be problems deleting INF files");
			}
			try 
			{
				// Runs last and on its own, so the serial number flags are written even when every
				// cleaning step failed.
				Sweeper.IgnorePrinterSerialNumber(ignore);
			}
			catch (Exception)
			{
				Console.WriteLine("There might be some problem setting the flag");
			}
		}
	}
}
