using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UsbCleanDll.Tests
{
	/// <summary>
	/// The stand-in machine that stubs/run sets up: its registry, Windows folders and commands file.
	/// All tests share it, so each seeds what it asserts on.
	/// </summary>
	static class Machine
	{
		/// <summary>
		/// The machine's folder
		/// </summary>
		public static readonly string Folder = Environment.GetEnvironmentVariable("STUB_MACHINE");

		[DllImport("libc")]
		static extern int symlink(string target, string link);

		/// <summary>
		/// Creates the key HKLM\path, with a symlink in Windows' spelling beside each of its folders,
		/// which Mono names in lowercase; a symlink already there stays
		/// </summary>
		public static RegistryKey Key(string path)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(path);
			string folder = Path.Combine(Folder, "registry", "LocalMachine");
			foreach (string part in path.Split('\\'))
			{
				string lower = part.ToLowerInvariant();
				if (part != lower)
				{
					symlink(lower, Path.Combine(folder, part));
				}
				folder = Path.Combine(folder, lower);
			}
			return key;
		}

		/// <summary>
		/// Deletes HKLM\System with its symlinks, which Mono's DeleteSubKeyTree would meet twice
		/// </summary>
		public static void DeleteSystem()
		{
			Process.Start("find", "\"" + Path.Combine(Folder, "registry", "LocalMachine") + "\" -type l -delete").WaitForExit();
			Registry.LocalMachine.DeleteSubKeyTree("System", false);
		}

		/// <summary>
		/// Points SystemRoot at a new Windows folder named name, holding the given empty files
		/// </summary>
		public static string Windows(string name, params string[] files)
		{
			string windows = Path.Combine(Folder, name);
			Key(@"Software\Microsoft\Windows NT\CurrentVersion").SetValue("SystemRoot", windows);
			foreach (string file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(windows, file)));
				File.Create(Path.Combine(windows, file)).Close();
			}
			return windows;
		}

		/// <summary>
		/// Writes the spooler's queues, each given as name, port and driver separated by tabs
		/// </summary>
		public static void Printers(params string[] queues)
		{
			File.WriteAllLines(Path.Combine(Folder, "printers"), queues);
		}

		/// <summary>
		/// Waits, ten seconds at most, for the spooler to hold count queues, which rundll32.exe
		/// deletes after the library has gone on, and returns them
		/// </summary>
		public static string[] WaitForPrinters(int count)
		{
			string printers = Path.Combine(Folder, "printers");
			string[] queues = File.ReadAllLines(printers);
			for (int i = 0; i < 100 && queues.Length != count; i++)
			{
				Thread.Sleep(100);
				queues = File.ReadAllLines(printers);
			}
			return queues;
		}

		/// <summary>
		/// The lines of the commands file, where sc, cleanReg and rundll32.exe write what they do
		/// </summary>
		public static string[] Commands()
		{
			string commands = Path.Combine(Folder, "commands");
			return File.Exists(commands) ? File.ReadAllLines(commands) : new string[0];
		}
	}
}
