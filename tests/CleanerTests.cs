using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UsbCleanDll.Tests
{
	/// <summary>
	/// Cleaner.Go, which runs every step in order
	/// </summary>
	public class CleanerTests
	{
		/// <summary>
		/// One entry of ours for each step is cleaned and the flags are set
		/// </summary>
		[Fact]
		public void GoRunsEveryStep()
		{
			Machine.Key(@"System\ControlSet001\Enum\USB\Vid_0c22&Pid_7001").Close();
			Machine.Key(@"System\ControlSet001\Control\UsbFlags").Close();
			string windows = Machine.Windows("go", @"System32/cgoNLMNT.dll", @"inf/oem7.inf");
			File.WriteAllText(Path.Combine(windows, @"inf/oem7.inf"), "\"BraviVel 7005 Receipt\"\n");
			Machine.Printers("Cognitive CSeriesU\tUSB001\tCognitive CSeriesU");

			Cleaner.Go(true);

			Assert.Empty(Machine.WaitForPrinters(0));
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"System\ControlSet001\Enum\USB\Vid_0c22&Pid_7001"));
			Assert.False(File.Exists(Path.Combine(windows, @"System32/cgoNLMNT.dll")));
			Assert.False(File.Exists(Path.Combine(windows, @"inf/oem7.inf")));
			RegistryKey usbFlags = Registry.LocalMachine.OpenSubKey(@"System\ControlSet001\Control\UsbFlags");
			Assert.All(SweeperTests.Flags, flag => Assert.Equal(new byte[] { 1 }, usbFlags.GetValue(flag)));
		}

		/// <summary>
		/// With no HKLM\System the registry steps throw, and the language monitor is still deleted
		/// </summary>
		[Fact]
		public void GoRunsTheLaterStepsWhenOneThrows()
		{
			Machine.DeleteSystem();
			string windows = Machine.Windows("nosystem", @"System32/cogmon.dll");

			Cleaner.Go(true);

			Assert.False(File.Exists(Path.Combine(windows, @"System32/cogmon.dll")));
		}
	}
}
