using System;

namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// Base class of the library's controller objects. Holds the current URL, the controller client
	/// and the disposed state.
	/// </summary>
	internal class DclBase
	{
		#region Private data
		private string _url = String.Empty;
		private uint _clientID = 0;
		private bool _isDisposed;
		#endregion

		#region Public properties
		/// <summary>
		/// The current position in the controller's object tree. String.Empty is the controller itself.
		/// </summary>
		public string Url
		{
			get { return _url; }
			set { _url = value; }
		}

		/// <summary>
		/// The controller client that is passed on to the native connect.
		/// </summary>
		public uint ClientID
		{
			get { return _clientID; }
		}

		public bool IsDisposed
		{
			get { return _isDisposed; }
		}
		#endregion

		#region Construction/destruction
		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			_isDisposed = true;
		}
		#endregion
	}
}
