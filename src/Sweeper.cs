using System;
using System.Diagnostics;
using System.IO; //Added for file info
using System.Threading;
using Microsoft.Win32;
				

namespace UsbCleanDll
{
	/// <summary>
	/// This object encapsulates all the functionality needed to clean the USB ports
	/// 
	/// <br>This class provides capability to delete printer queues, delete registry 
	/// signs, delete files from the temporary installation directories, and delete
	/// language monitor dlls</br>
	/// </summary>
	public class Sweeper
	{
		/// <summary>
		/// Starting step of the whole print queue cleaning process
		/// </summary>
		public const int STEP_START = 0;

		/// <summary>
		/// This step deletes printers of a particular type
		/// </summary>
		public const int STEP_DELETE_PRINTERS = 1;

		/// <summary>
		/// Deletes the registry items that point to language monitors, and printer
		/// ports
		/// </summary>
		public const int STEP_DELETE_REGISTRY = 2;

		/// <summary>
		/// Step in the cleaning process that deletes the INF files from the 
		/// external windows directory where they would be copied in when a 
		/// printer queue is installed
		/// </summary>
		public const int STEP_DELETE_INF_FILES = 3;

		/// <summary>
		/// Step in the cleaning process that deletes the language monitor
		/// files from the installation directories
		/// </summary>
		public const int STEP_DELETE_LANG_MONITORS = 4;

		/// <summary>
		/// Step in the cleaning process that would clear or leave the serial number
		/// from the printer identification table in the registry
		/// </summary>
		public const int STEP_IGNORE_SERIAL = 5;

		/// <summary>
		/// Step in the cleaning process that summarizes the cleaning process
		/// and leaves it in a final stage
		/// </summary>
		public const int STEP_STEP_FINISH = 6;

		/// <summary>
		/// The last step of the cleaning process
		/// </summary>
		public const int STEP_MAX_STEP = 6;

		/// <summary>
		/// Function used to delete all the printers of the given name
		/// </summary>
		public static bool DeletePrinters()
		{	
			Console.WriteLine("DeletePrinters");
			PrinterManager.DeletePrinters();
			return true;
		}

		/// <summary>
		/// This function is responsible for cleaning the registry.  We remove
		/// the USB ids from the enumerated USB table and the printer ID table
		/// 
		/// We also remove the driver, language monitor, printer and printer port
		/// entries of our printers.
		/// </summary>
		/// <returns></returns>
		public static bool DeleteRegistryItems()
		{
			Console.WriteLine("DeleteRegistryItems");
			Microsoft.Win32.RegistryKey systemKey;
			string[] subKeys;

			string cmdLine;
			string prefix;

			prefix = GetInstallPath();
			// An empty install path falls back to running cleanReg from the working directory or
			// PATH; a set path is quoted because it may contain spaces.
			if(prefix != "")
			{
				prefix = "\"" + prefix + "\\cleanReg\" ";
			}
			else
			{
				prefix = "cleanReg ";
			}

			// -----------------> for ControlSet00x under System
			systemKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");
			subKeys = systemKey.GetSubKeyNames();
			RegistryKey sk;
			string keyPath;
			string[] keyNames;
			RegistryKey key;		// reg info
			string[] valueNames;
			string[] driverNames;
			string[] profileNames;
			RegistryKey printersKey;
			string printersPath;
			// Every ControlSetNNN and CurrentControlSet key is handled, so entries are removed
			// from the inactive sets as well as the active one.
			foreach(string controlSet in subKeys)
			{
				// delete control set: 
				//	HKEY_LOCAL_MACHINE/System/ControlSet002/Enum/USB/Vid_xxxx
				//  HKEY_LOCAL_MACHINE/System/ControlSet002/Enum/USBPRINT/xxxx
				//  HKEY_LOCAL_MACHINE/System/ControlSet002/Control/Print/Monitors/xxxx
				//  EnumUSB = \System\CurrentControlSet\Enum\USB

				if(controlSet.StartsWith("ControlSet") || controlSet.StartsWith("CurrentControl"))
				{
					//Delete the USB Vid key
					keyPath = controlSet + @"\Enum\USB";
					try
					{			
						// cleanReg is run on the key, and has finished, before it is opened for
						// writing.
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);  
					}
					catch(Exception)
					{
						// A key that cannot be opened for writing, for example when access is
						// denied, skips only this key and not the rest of the control set.
						sk = null;
					}
					if(sk!=null)
					{
						keyNames = sk.GetSubKeyNames();
						foreach(string keyName in keyNames)
						{
							//delete USB printer of Vid
							if(keyName.StartsWith("Vid_1840") || 
								keyName.StartsWith("Vid_0c22") ||
								keyName.StartsWith("Vid_20d1"))
							{
								try
								{							
									// A failed delete of one subkey is swallowed so the other
									// matches under the same key are still tried.
									sk.DeleteSubKeyTree(keyName);
								}
								catch(Exception)
								{}
							}
						}
						sk.Close();
					}

					//Delete the USB printers key
					keyPath = controlSet + @"\Enum\USBPRINT";
					try
					{			
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);
					}
					catch(Exception)
					{
						sk = null;
					}
					if(sk!=null)
					{
						keyNames = sk.GetSubKeyNames();
						// USBPRINT names use underscores where the driver names elsewhere use
						// spaces, so the prefixes here differ from the other lists.
						foreach(string keyName in keyNames)
						{
							//delete USB printer name
							if(keyName.StartsWith("Cognitive") || 
								keyName.StartsWith("BraviVel_7005") ||
								keyName.StartsWith("BraviVel_7006") ||
								keyName.StartsWith("BraviVel_7008") ||
								keyName.StartsWith("TallyWeltanex_7005") ||
								keyName.StartsWith("TallyWeltanex_7006") ||
								keyName.StartsWith("TallyWeltanex_7008") )
							{
								try
								{							
									sk.DeleteSubKeyTree(keyName);
								}
								catch(Exception)
								{}
							}
						}
						sk.Close();
					
					}

					//Delete the info in Drivers (the drivers' name and relative dll info)
					keyPath = controlSet + @"\Control\Print\Environments\Windows NT x86\Drivers";
					try
					{			
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);
					}
					catch(Exception)
					{
						sk = null;
					}
					if(sk!=null)
					{
						keyNames = sk.GetSubKeyNames();
						foreach(string keyName in keyNames)
						{
							try
							{
								key = sk.OpenSubKey(keyName, true);
							}
							catch(Exception)
							{
								key = null;
							}
							if(key != null)
							{
								// Each version key under Drivers holds one subkey per driver.
								driverNames = key.GetSubKeyNames();
								foreach(string driverName in driverNames)
								{
									if(driverName.StartsWith("Cognitive") || 
										driverName.StartsWith("CSeries") ||
										driverName.StartsWith("BraviVel 7005") ||
										driverName.StartsWith("BraviVel 7006") ||
										driverName.StartsWith("BraviVel 7008") ||
										driverName.StartsWith("Tally Weltanex 7005") ||
										driverName.StartsWith("Tally Weltanex 7006") ||
										driverName.StartsWith("Tally Weltanex 7008")   )
									{
										try
										{
											key.DeleteSubKeyTree(driverName);
										}
										catch(Exception)
										{}
									}
								}
								key.Close();
							}
						}
						sk.Close();
					}

					//Delete the language monitor entries from the enumeration list
					keyPath = controlSet + @"\Control\Print\Monitors";
					try
					{			
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);
					}
					catch(Exception)
					{
						sk = null;
					}
					if(sk!=null)
					{
						keyNames = sk.GetSubKeyNames();
						foreach(string keyName in keyNames)
						{
							if(keyName.StartsWith("Advanced Language Monitor") ||
								keyName.StartsWith("Cognitive") || 
								keyName.StartsWith("BraviVel Language Monitor"))
							{
								try
								{
									sk.DeleteSubKeyTree(keyName);
								}
								catch(Exception)
								{}
							}
						}
						sk.Close();
					}
					//deletes the printer class driver entries
					keyPath = controlSet + @"\Control\Class\{4D36E979-E325-11CE-BFC1-08002BE10318}";
					try
					{			
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);
					}
					catch(Exception)
					{
						sk = null;
					}
					if(sk!=null)
					{
						keyNames = sk.GetSubKeyNames();
						foreach(string keyName in keyNames)
						{
							//read the print name
							try
							{
								key = sk.OpenSubKey(keyName, false);
							}
							catch(Exception)
							{
								key = null;
							}
							string pn = null;
							if(key != null)
							{
								pn = (string)key.GetValue("DriverDesc");
								key.Close();
							}
							// Class entries that cannot be opened or have no DriverDesc are left alone.
							if(pn != null)
							{
								if(pn.StartsWith("Cognitive") || 
									pn.StartsWith("CSeriesU") ||
									pn.StartsWith("BraviVel 7005") ||
									pn.StartsWith("BraviVel 7006") ||
									pn.StartsWith("BraviVel 7008")  ||
									pn.StartsWith("Tally Weltanex 7005") ||
									pn.StartsWith("Tally Weltanex 7006") ||
									pn.StartsWith("Tally Weltanex 7008") )
								{
									try
									{
										sk.DeleteSubKeyTree(keyName);
									}
									catch(Exception)
									{}
								}
							}
						}
						sk.Close();
					}
					//delete the printers entries in the per hardware profile basis
					keyPath = controlSet + @"\Hardware Profiles";
					try
					{			
						cmdLine = prefix + "HKLM\\System\\" + keyPath + " /GGE:F";
						ExecuteCommand(cmdLine);
						sk = systemKey.OpenSubKey(keyPath, true);     
					}
					catch(Exception)
					{
						sk = null;
					}
					if(sk!=null)
					{
						profileNames = sk.GetSubKeyNames();
						foreach(string profileName in profileNames)
						{
							// Each hardware profile keeps its own copy of the Printers key under a
							// nested CurrentControlSet path.
							printersPath = profileName + @"\System\CurrentControlSet\Control\Print\Printers";
							try
							{
								printersKey = sk.OpenSubKey(printersPath, true);     
							}
							catch(Exception)
							{
								printersKey = null;
							}
							if(printersKey != null)
							{
								keyNames = printersKey.GetSubKeyNames();
								foreach(string po in keyNames)
								{
									if(po.StartsWith("Cognitive") || 
										po.StartsWith("CSeriesU") ||
										po.StartsWith("BraviVel 7005") ||
										po.StartsWith("BraviVel 7006") ||
										po.StartsWith("BraviVel 7008") ||
										po.StartsWith("Tally Weltanex 7005") ||
										po.StartsWith("Tally Weltanex 7006") ||
										po.StartsWith("Tally Weltanex 7008") )
									{
										try
										{
											printersKey.DeleteSubKeyTree(po);
										}
										catch(Exception)
										{}
									}
								}
								printersKey.Close();
							}
						}
						sk.Close();	
					}
				}
			}	//end of ControlSetxxx
			systemKey.Close();

			// -----------------> for Control under CurrentVersion
			// in software key
			try
			{
				sk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Print\Printers", true);
			}
			catch(Exception)
			{
				sk = null;
			}
			if(sk!=null)
			{
				keyNames = sk.GetSubKeyNames();
				foreach(string po in keyNames)
				{
					if(po.StartsWith("Cognitive") || 
						po.StartsWith("CSeriesU") ||
						po.StartsWith("BraviVel 7005") ||
						po.StartsWith("BraviVel 7006") ||
						po.StartsWith("BraviVel 7008") ||
						po.StartsWith("Tally Weltanex 7005") ||
						po.StartsWith("Tally Weltanex 7006") ||
						po.StartsWith("Tally Weltanex 7008") )
					{
						try
						{
							sk.DeleteSubKeyTree(po);
						}
						catch(Exception)
						{}
					}
				}
				sk.Close();
			}

			// USER BASED 
			// HKEY_USERS\.DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts
			try
			{
				sk = Microsoft.Win32.Registry.Users.OpenSubKey(@".DEFAULT\Software\Microsoft\Windows NT\CurrentVersion\PrinterPorts", true);
			}
			catch(Exception)
			{
				sk = null;
			}
			if(sk!=null)
			{
				valueNames = sk.GetValueNames();
				// Printer ports here are values, not subkeys, so DeleteValue is used.
				foreach(string po in valueNames)
				{
					if(po.StartsWith("Cognitive") || 
						po.StartsWith("CSeriesU") ||
						po.StartsWith("BraviVel 7005") ||
						po.StartsWith("BraviVel 7006") ||
						po.StartsWith("BraviVel 7008") ||
						po.StartsWith("Tally Weltanex 7005") ||
						po.StartsWith("Tally Weltanex 7006") ||
						po.StartsWith("Tally Weltanex 7008") )
					{
						try
						{
							sk.DeleteValue(po);
						}
						catch(Exception)
						{}
					}
				}
				sk.Close();
			}
		
			return true;
		}
		
		/// <summary>
		/// Deletes the inf files which were copied here at the installation
		/// of the driver
		/// </summary>
		/// <returns></returns>
		public static bool DeleteInfFiles()
		{
			Console.WriteLine("DeleteInfFiles");
			string windowsPath = GetSystemRoot();
			DirectoryInfo dirInfo = new DirectoryInfo(windowsPath+"\\inf");
			// Returns false when the inf folder is missing; nothing else is changed.
			if(!dirInfo.Exists) return false;
			// find the oem inf files
			FileInfo[] infFiles = dirInfo.GetFiles("oem*.inf");
			for(int i=0;i<infFiles.Length;i++)
			{
				string infFileName;
				infFileName = windowsPath + @"\inf\" + infFiles[i].Name;
				// delete our inf files together with their precompiled pnf files
				if(IsOurInf(infFileName))
				{
					FileInfo fileInfo = new FileInfo(infFileName);
					// The read-only flag is cleared first; FileInfo.Delete throws on read-only
					// files.
					System.IO.File.SetAttributes(infFileName, fileInfo.Attributes & ~FileAttributes.ReadOnly);
					fileInfo.Delete();
					// Swaps the 4-character ".inf" ending for ".pnf"; for example oem12.inf
					// becomes oem12.pnf.
					infFileName = infFileName.Substring(0, infFileName.Length-4);
					infFileName += ".pnf";
					fileInfo = new FileInfo(infFileName);
					if(fileInfo.Exists)
						fileInfo.Delete();
				}
			}

			return true;
		}

		/// <summary>
		/// Deletes the language monitor dlls in the system32 directory
		/// as identified by a fixed list
		/// </summary>
		/// <returns></returns>
		public static bool DeleteLanguageMonitors()
		{
			Console.WriteLine("DeleteLanguageMonitors");
			FileInfo fileInfo;

			string[] dllNames = {"cogmon.dll", 
									"ldaNLMNT.dll",
									"ldaNLM9x.dll",
									"ldaNLM64.dll",
									"cgoNLMNT.dll",
									"cgoNLM64.dll",
									"talNLMNT.dll",
									"talNLM64.dll"};
			bool stoppedSpool = false;

			string systemDir = GetSystemRoot();


			try
			{
				for(int i=0; i<dllNames.Length; i++)
				{
					string dllName = systemDir + "\\System32\\" + dllNames[i];
					fileInfo = new FileInfo(dllName);		
					if(fileInfo.Exists)
					{
						// The spooler is stopped at most once, and only if at least one listed DLL
						// exists, so with no DLLs the spooler is never touched.
						if(!stoppedSpool)
						{
							//1st time, stop the spool so the dll has no open file handle
							ExecuteCommand("sc stop spooler");
							stoppedSpool = true;
							// The wait gives the spooler time to stop and unload the monitor DLLs
							// before the files are deleted.
							Thread.Sleep(4000);
						}

						System.IO.File.SetAttributes(dllName, fileInfo.Attributes & ~FileAttributes.ReadOnly);
						// An exception thrown here still restarts the spooler, in the finally below.
						fileInfo.Delete();
					}
				}
			}
			finally
			{
				if(stoppedSpool)
				{
					// The spooler is restarted only when this method stopped it.
					ExecuteCommand("sc start spooler");
				}
			}

			return true;
		}

		/// <summary>
		/// Ignores or does not ignore the serial number while finding the driver
		/// to install
		/// </summary>
		/// <param name="ignore">when true, sets the flags so that the printer serial
		/// number is ignored.  When false, clears the flags</param>
		/// <returns></returns>
		public static bool IgnorePrinterSerialNumber(bool ignore)
		{
			Console.WriteLine("IgnorePrinterSerialNumber");
			byte flag;
			if(ignore)
				flag = 0x01;
			else
				flag = 0x00;

			RegistryKey systemKey;
			string[] subKeys;

			string keyPath;
		    RegistryKey usbFlagsKey;		// reg info

			// -----------------> for ControlSet00x under System
			systemKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System");

			subKeys = systemKey.GetSubKeyNames();
			foreach(String controlSet in subKeys)
			{
				//Set the IgnoreHWSerNum flags
				keyPath = controlSet + @"\Control\UsbFlags";
				// Control sets that have no UsbFlags key are skipped; the key is not created.
				usbFlagsKey = systemKey.OpenSubKey(keyPath, true);
				if(usbFlagsKey != null)
				{
					// Ignore Serial Number flag for VID 1840 PID 0100
					usbFlagsKey.SetValue("IgnoreHWSerNum18400100", new byte[]{flag});

					// Ignore Serial Number flag for VID 0c22 PID 7001
					usbFlagsKey.SetValue("IgnoreHWSerNum0c227001", new byte[]{flag});

					// Ignore Serial Number flag for VID 0c22 PID 7002
					usbFlagsKey.SetValue("IgnoreHWSerNum0c227002", new byte[]{flag});

					// Ignore Serial Number flag for VID 0c22 PID 7003
					usbFlagsKey.SetValue("IgnoreHWSerNum0c227003", new byte[]{flag});

					// Ignore Serial Number flag for VID 20d1 PID 7001
					usbFlagsKey.SetValue("IgnoreHWSerNum20d17001", new byte[]{flag});

					// Ignore Serial Number flag for VID 20d1 PID 7002
					usbFlagsKey.SetValue("IgnoreHWSerNum20d17002", new byte[]{flag});

					// Ignore Serial Number flag for VID 20d1 PID 7003
					usbFlagsKey.SetValue("IgnoreHWSerNum20d17003", new byte[]{flag});
					usbFlagsKey.Close();
				}
			}
			systemKey.Close();
			return true;
		}

		/********************************************
		 *************************************************
		 *************************************************
		 * Various Supporting Functions To Step Functions*
		 *************************************************
		 **************************************************
		 ***************************************************/

		/// <summary>
		/// Reads the SystemRoot from the registry to find the location of Windows
		/// </summary>
		/// <returns></returns>
		private static string GetSystemRoot()
		{
			string windowsPath = "C:\\Windows";
			string keyPath = "Software\\Microsoft\\Windows NT\\CurrentVersion";
			string valueName = "SystemRoot";

			RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, false);
			if(key != null)
			{
				// The hard-coded path is used both when the key is missing and when the value is
				// missing.
				windowsPath = (string)key.GetValue(valueName, windowsPath);
				key.Close();
			}
			return windowsPath;
		}

		/// <summary>
		/// Reads the install path written by the installer
		/// </summary>
		/// <returns></returns>
		private static string GetInstallPath()
		{
			string installPath = "";
			string keyPath = "SOFTWARE\\COGNITIVE\\UsbClean\\1.00.000";
			string valueName = "InstallPath";

			// Install Direcotry given from installer
			RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, false);
			if(key != null)
			{
				// An empty result tells DeleteRegistryItems to call cleanReg without a path.
				installPath = (string)key.GetValue(valueName, installPath);
				key.Close();
			}
			return installPath;
		}

		/// <summary>
		/// Given a command with arguments executes it as a hidden process with the 
		/// arguments that it is given.  Note that this is executed immediately, and
		/// the command might have a lot of unexpected side-effects if used improperly
		/// </summary>
		/// <param name="cmdLnStr"></param>
		/// <returns></returns>
		private static bool ExecuteCommand(string cmdLnStr)
		{
			// /C makes cmd run the command and then exit.
			string cmdLine = "/C " + cmdLnStr;

			bool flag = false;
			
			ProcessStartInfo procStartInfo = new ProcessStartInfo("CMD.exe");
			procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			procStartInfo.Arguments = cmdLine;
			Process process = Process.Start(procStartInfo);
			if(null == process)
			{
				flag = false;
			}
			else
			{
				// The command is waited for, so cleanReg has granted its rights on a key before the key
				// is opened.
				process.WaitForExit();
				process.Dispose();
				flag = true;
			}
			// A fixed one-second pause follows every command; callers rely on this pause between
			// commands.
			Thread.Sleep(1000);
			return flag;
		}

		/// <summary>
		/// Checks if an INF file is one of our own
		/// </summary>
		/// <param name="fileName">name of the INF file</param>
		/// <returns>true if one of ours false otherwise</returns>
		private static bool IsOurInf(string fileName)
		{
			try
			{
				using(StreamReader sr = new StreamReader(fileName))
				{
					string aLine;
					while((aLine=sr.ReadLine())!= null)
					{
						// The match is a case-sensitive substring search for the quoted names, read
						// line by line up to the first match.
						if(aLine.IndexOf("\"Cognitive\"") != -1 || 
							aLine.IndexOf("\"BraviVel 7005") !=-1 ||
							aLine.IndexOf("\"Tally Weltanex 7005") !=-1
							)
						{
							return true;
						}
					}
				}
			}
			catch(Exception)
			{
				// A file that cannot be read counts as not ours, so it is kept.
				return false;
			}
			return false;
		}

	}
}
