using System;
using UsbCleanDll;

namespace Example
{
	/// <summary>
	/// A caller of the library: cleans this PC of the USB receipt printers' leftovers
	/// </summary>
	class Program
	{
		/// <summary>
		/// Calls Cleaner.Go with ignore from the one argument, true or false
		/// </summary>
		static void Main(string[] args)
		{
			Cleaner.Go(bool.Parse(args[0]));
		}
	}
}
