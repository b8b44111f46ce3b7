using System;

namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// The library's diagnostic output, written to standard error.
	/// </summary>
	internal static class DclConsole
	{
		#region Public methods
		public static void WriteLine(string format, params object[] args)
		{
			Console.Error.WriteLine(format, args);
		}
		#endregion
	}
}
