using System.Linq;
using Xunit;

namespace UsbCleanDll.Tests
{
	/// <summary>
	/// Deleting the print queues through the spooler's stand-ins
	/// </summary>
	public class PrinterManagerTests
	{
		/// <summary>
		/// Only the queues on a USB port with a driver of ours go, each through rundll32.exe
		/// </summary>
		[Fact]
		public void DeletePrintersDeletesOurQueuesOnUsbPorts()
		{
			Machine.Printers("Cognitive CSeriesU\tUSB001\tCognitive CSeriesU", "Tally\tUSB002\tTally Weltanex 7005 Receipt",
				"On LPT1\tLPT1:\tCognitive CSeriesU", "Generic\tUSB003\tGeneric / Text Only");
			int before = Machine.Commands().Length;

			Assert.True(Sweeper.DeletePrinters());

			Assert.Equal(new[] { "On LPT1\tLPT1:\tCognitive CSeriesU", "Generic\tUSB003\tGeneric / Text Only" },
				Machine.WaitForPrinters(2));
			Assert.Equal(new[] { "rundll32.exe printui.dll, PrintUIEntry /dl /n Cognitive CSeriesU",
				"rundll32.exe printui.dll, PrintUIEntry /dl /n Tally" }, Machine.Commands().Skip(before).OrderBy(line => line));
		}

		/// <summary>
		/// With no queues at all nothing is deleted and false is returned
		/// </summary>
		[Fact]
		public void DeletePrintersReturnsFalseWithoutQueues()
		{
			Machine.Printers();

			Assert.False(PrinterManager.DeletePrinters());
		}
	}
}
