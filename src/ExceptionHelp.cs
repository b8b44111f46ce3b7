using System;
using System.Runtime.ExceptionServices;

namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// Turns the errors of the library into GeneralException, naming the object and method they
	/// came from.
	/// </summary>
	internal static class ExceptionHelp
	{
		#region Public methods
		/// <summary>
		/// Throws a GeneralException that keeps e as its inner exception.
		/// </summary>
		public static void GenerateException(object source, string method, Exception e)
		{
			throw new GeneralException(Where(source, method), e.Message, 0, e);
		}

		/// <summary>
		/// Throws a GeneralException that carries the native return code and its message. The error
		/// is written to DclConsole first, unless code is one of skipCodes.
		/// </summary>
		public static void GenerateException(object source, string method, ReturnCodeRobAPI code, ReturnCodeRobAPI[] skipCodes, string message)
		{
			string where = Where(source, method);
			if (skipCodes == null || Array.IndexOf(skipCodes, code) < 0)
			{
				DclConsole.WriteLine("[Dcl] {0} FAILED 0x{1:X}: {2}", where, (int)code, message);
			}
			throw new GeneralException(where, message, code, null);
		}

		/// <summary>
		/// Throws ge on, keeping its stack trace.
		/// </summary>
		public static void ReThrowException(object source, string method, GeneralException ge)
		{
			ExceptionDispatchInfo.Capture(ge).Throw();
		}

		/// <summary>
		/// Writes e to DclConsole without throwing.
		/// </summary>
		public static void HandleException(object source, string method, Exception e)
		{
			DclConsole.WriteLine("[Dcl] {0}: {1}", Where(source, method), e);
		}
		#endregion

		#region Private methods
		private static string Where(object source, string method)
		{
			return String.Format("{0}.{1}", source, method);
		}
		#endregion
	}
}
