using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace UsbCleanDll.Tests
{
	/// <summary>
	/// Each of Sweeper's steps called alone on the stand-in machine
	/// </summary>
	public class SweeperTests
	{
		const string Set = @"System\ControlSet001\";
		const string Class = Set + @"Control\Class\{4D36E979-E325-11CE-BFC1-08002BE10318}\";

		/// <summary>
		/// The seven flags that IgnorePrinterSerialNumber writes
		/// </summary>
		public static readonly string[] Flags = { "IgnoreHWSerNum18400100", "IgnoreHWSerNum0c227001",
			"IgnoreHWSerNum0c227002", "IgnoreHWSerNum0c227003", "IgnoreHWSerNum20d17001",
			"IgnoreHWSerNum20d17002", "IgnoreHWSerNum20d17003" };

		/// <summary>
		/// Our keys go from every place the step looks, the others stay, and cleanReg runs on each
		/// of the six keys of the control set; a class entry that cannot be opened is passed over
		/// </summary>
		[Fact]
		public void DeleteRegistryItemsDeletesOursAndKeepsTheRest()
		{
			string printers = @"Software\Microsoft\Windows NT\CurrentVersion\Print\Printers\";
			string profile = Set + @"Hardware Profiles\0001\System\CurrentControlSet\Control\Print\Printers\";
			string[] ours = { Set + @"Enum\USB\Vid_1840&Pid_0100", Set + @"Enum\USBPRINT\CognitiveCSeriesU",
				Set + @"Control\Print\Environments\Windows NT x86\Drivers\Version-3\Cognitive CSeriesU",
				Set + @"Control\Print\Monitors\Cognitive Language Monitor", Class + "0000",
				profile + "Cognitive CSeriesU", printers + "Cognitive CSeriesU" };
			string[] others = { Set + @"Enum\USB\Vid_04b8&Pid_0202", Set + @"Enum\USBPRINT\Generic_Text_Only",
				Set + @"Control\Print\Environments\Windows NT x86\Drivers\Version-3\Generic Text Only",
				Set + @"Control\Print\Monitors\Local Port", Class + "0001",
				profile + "Generic Text Only", printers + "Generic Text Only" };
			foreach (string key in ours.Concat(others))
			{
				Machine.Key(key).Close();
			}
			Registry.LocalMachine.OpenSubKey(Class + "0000", true).SetValue("DriverDesc", "CSeriesU 1");
			Registry.LocalMachine.OpenSubKey(Class + "0001", true).SetValue("DriverDesc", "Generic Text Only");
			// Mono opens a subkey by its name in lowercase, so this folder is listed but not opened
			string restricted = Path.Combine(Machine.Folder, "registry", "LocalMachine", Class.ToLowerInvariant().Replace('\\', '/'), "Properties");
			Directory.CreateDirectory(restricted);
			string portsPath = @".DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts";
			RegistryKey ports = Registry.Users.CreateSubKey(portsPath);
			ports.SetValue("Cognitive CSeriesU", "winspool,USB001,15,45");
			ports.SetValue("Generic Text Only", "winspool,LPT1:,15,45");
			int before = Machine.Commands().Length;

			Assert.True(Sweeper.DeleteRegistryItems());

			Assert.All(ours, key => Assert.Null(Registry.LocalMachine.OpenSubKey(key)));
			Assert.All(others, key => Assert.NotNull(Registry.LocalMachine.OpenSubKey(key)));
			Assert.Equal(new[] { "Generic Text Only" }, Registry.Users.OpenSubKey(portsPath).GetValueNames());
			Assert.Equal(new[] {
				"cleanReg HKLMSystemControlSet001EnumUSB /GGE:F",
				"cleanReg HKLMSystemControlSet001EnumUSBPRINT /GGE:F",
				"cleanReg HKLMSystemControlSet001ControlPrintEnvironmentsWindows NT x86Drivers /GGE:F",
				"cleanReg HKLMSystemControlSet001ControlPrintMonitors /GGE:F",
				"cleanReg HKLMSystemControlSet001ControlClass{4D36E979-E325-11CE-BFC1-08002BE10318} /GGE:F",
				"cleanReg HKLMSystemControlSet001Hardware Profiles /GGE:F" },
				Machine.Commands().Skip(before).Where(line => line.Contains("ControlSet001")));
			Directory.Delete(restricted);
		}

		/// <summary>
		/// Our INF file goes with its .pnf, and the other stays
		/// </summary>
		[Fact]
		public void DeleteInfFilesDeletesOursWithItsPnf()
		{
			string windows = Machine.Windows("infs", @"inf/oem1.inf", @"inf/oem1.pnf", @"inf/oem2.inf");
			File.WriteAllText(Path.Combine(windows, @"inf/oem1.inf"), "[Manufacturer]\n\"Cognitive\"=Cognitive,NTx86\n");

			Assert.True(Sweeper.DeleteInfFiles());

			Assert.Equal(new[] { "oem2.inf" }, Directory.GetFiles(Path.Combine(windows, "inf")).Select(Path.GetFileName));
		}

		/// <summary>
		/// With no inf folder false is returned
		/// </summary>
		[Fact]
		public void DeleteInfFilesReturnsFalseWithoutInfFolder()
		{
			Machine.Windows("noinf");

			Assert.False(Sweeper.DeleteInfFiles());
		}

		/// <summary>
		/// The listed DLLs go and the other stays, between one stop and one start of the spooler
		/// </summary>
		[Fact]
		public void DeleteLanguageMonitorsDeletesTheListedDlls()
		{
			string windows = Machine.Windows("monitors", @"System32/cogmon.dll", @"System32/talNLM64.dll", @"System32/localspl.dll");
			int before = Machine.Commands().Length;

			Assert.True(Sweeper.DeleteLanguageMonitors());

			Assert.Equal(new[] { "localspl.dll" }, Directory.GetFiles(Path.Combine(windows, "System32")).Select(Path.GetFileName));
			Assert.Equal(new[] { "sc stop spooler", "sc start spooler" }, Machine.Commands().Skip(before));
		}

		/// <summary>
		/// A DLL that cannot be deleted leaves the spooler started again
		/// </summary>
		[Fact]
		public void DeleteLanguageMonitorsStartsTheSpoolerWhenADeleteFails()
		{
			string dll = Path.Combine(Machine.Windows("deniedmonitor", @"System32/cogmon.dll"), @"System32/cogmon.dll");
			// Not even root may delete an immutable file
			Process.Start("chattr", "+i \"" + dll + "\"").WaitForExit();
			int before = Machine.Commands().Length;

			Assert.Throws<UnauthorizedAccessException>(() => Sweeper.DeleteLanguageMonitors());
			Process.Start("chattr", "-i \"" + dll + "\"").WaitForExit();

			Assert.Equal(new[] { "sc stop spooler", "sc start spooler" }, Machine.Commands().Skip(before));
		}

		/// <summary>
		/// With no listed DLL the spooler is not touched
		/// </summary>
		[Fact]
		public void DeleteLanguageMonitorsLeavesTheSpoolerWithoutListedDlls()
		{
			Machine.Windows("nomonitors", @"System32/localspl.dll");
			int before = Machine.Commands().Length;

			Assert.True(Sweeper.DeleteLanguageMonitors());

			Assert.Empty(Machine.Commands().Skip(before));
		}

		/// <summary>
		/// True writes 1 and false writes 0 to each of the seven flags
		/// </summary>
		[Fact]
		public void IgnorePrinterSerialNumberWritesTheSevenFlags()
		{
			string usbFlags = Set + @"Control\UsbFlags";
			// Mono drops every handle on a key when one of them is closed, so the key is opened
			// anew after each call
			Machine.Key(usbFlags).Close();

			Assert.True(Sweeper.IgnorePrinterSerialNumber(true));
			RegistryKey key = Registry.LocalMachine.OpenSubKey(usbFlags);
			Assert.All(Flags, flag => Assert.Equal(new byte[] { 1 }, key.GetValue(flag)));

			Assert.True(Sweeper.IgnorePrinterSerialNumber(false));
			key = Registry.LocalMachine.OpenSubKey(usbFlags);
			Assert.All(Flags, flag => Assert.Equal(new byte[] { 0 }, key.GetValue(flag)));
		}

		/// <summary>
		/// A control set without UsbFlags gets none
		/// </summary>
		[Fact]
		public void IgnorePrinterSerialNumberSkipsAControlSetWithoutUsbFlags()
		{
			Machine.Key(@"System\ControlSet002\Control").Close();

			Sweeper.IgnorePrinterSerialNumber(true);

			Assert.Null(Registry.LocalMachine.OpenSubKey(@"System\ControlSet002\Control\UsbFlags"));
		}
	}
}
