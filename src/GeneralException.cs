using System;

namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// The exception that the library throws. Source names the object and method it came from, and
	/// ReturnCode keeps the native return code when there is one.
	/// </summary>
	internal class GeneralException : Exception
	{
		#region Private data
		private ReturnCodeRobAPI _returnCode;
		#endregion

		#region Construction
		internal GeneralException(string source, string message, ReturnCodeRobAPI returnCode, Exception innerException)
			: base(message, innerException)
		{
			Source = source;
			_returnCode = returnCode;
		}
		#endregion

		#region Public properties
		public ReturnCodeRobAPI ReturnCode
		{
			get { return _returnCode; }
		}
		#endregion
	}
}
