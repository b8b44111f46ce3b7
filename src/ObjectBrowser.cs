using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// Represents a complete object browser with all features needed to interact with the RobAPI object browser API. 
	/// Use this class to browse in the parser of the robot. 
	/// </summary>
	internal class ObjectBrowser : DclBase, IDisposable
	{
		#region Private data 
		private bool _bConnected;
		private int _client = -1;
		private static object _oLocker = new object();
		#endregion

		#region Native support
		#region Import
		[DllImport("AdaptObjectBrowser.dll", EntryPoint="Connect", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern int AdtConnect(String Url, uint clientID, ref int client);

		[DllImport("AdaptObjectBrowser.dll", EntryPoint="Disconnect")]
		private static extern void AdtDisconnect(int client);		

		[DllImport("AdaptObjectBrowser.dll", EntryPoint="GetChildren", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern int GetChildrenEx(int client, String parent, out IntPtr children, out int nChildren, out int size);
		
		[DllImport("AdaptObjectBrowser.dll", EntryPoint="FreeArray")]
		private static extern void FreeArray(IntPtr pData, int nChildren);

		[DllImport("AdaptObjectBrowser.dll", EntryPoint="GetLastErrorInfo")]
		internal static extern int GetLastErrorInfo(int client, ref IntPtr refName);

		[DllImport("AdaptObjectBrowser.dll", EntryPoint="GetLastErrorInfoGeneral")]
		internal static extern int GetLastErrorInfoGeneral(ref IntPtr refName);

		[DllImport("AdaptObjectBrowser.dll", EntryPoint="FreeString")]
		internal static extern void FreeString(IntPtr str);
		#endregion
		#endregion

		#region Construction/destruction
		public ObjectBrowser()
		{
			int hr = 0;
			try
			{
				hr = AdtConnect(Url, ClientID, ref _client);
				if (hr >= 0)
				{
					// Only a successful connect sets this flag, and Dispose calls AdtDisconnect
					// only when it is set.
					_bConnected = true;
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException(this, "ObjectBrowser", e);
			}
			// Checked after the try block, so a native failure code is reported with the
			// controller's general error text. An exception thrown by the call itself is handled
			// in the catch instead.
			if (hr < 0)
			{
				DclConsole.WriteLine("[Dcl.ObjectBrowser] AdtConnect FAILED 0x{0:X}" ,hr);
				ExceptionHelp.GenerateException(this, "ObjectBrowser", (ReturnCodeRobAPI)hr, null, GetLastErrorGeneral(hr));
			}
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if ( !IsDisposed )
				{
					try
					{
						if (_bConnected)
						{
							// The flag is cleared before disconnecting so that a repeated Dispose
							// cannot disconnect twice. base.Dispose still runs if AdtDisconnect
							// throws.
							_bConnected = false;
							AdtDisconnect(_client);
						}
					}
					finally
					{
						base.Dispose(disposing);
					}
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.HandleException(this, "Dispose", e);
			}
		}
		#endregion

		#region Public properties
		public string Url
		{
			get
			{
				String valueCopy = String.Empty;
				try
				{
					valueCopy = base.Url;
				}
				catch(Exception e)
				{
					ExceptionHelp.GenerateException(this, "Get Url", e);
				}
				return valueCopy;
			}
			set
			{
				try
				{
					base.Url = value;
				}
				catch(Exception e)
				{
					ExceptionHelp.GenerateException(this, "Set Url", e);
				}
			}
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Returns whether the given URL can be browsed or not. The current URL is restored afterwards.
		/// </summary>
		/// <param name="url">The URL to validate.</param>
		public bool IsUrlValid(string url)
		{
			bool isValid = true;
			string previousUrl = String.Empty;
			try
			{
				try
				{
					// The current URL is saved before GetChildren(url, ...) overwrites it, so the
					// finally block can restore it.
					previousUrl = base.Url;
					RobObjectInfo[] childrenInfo;
					GetChildren(url, out childrenInfo);
					isValid = true;
				}
				catch ( GeneralException )
				{
					isValid = false;
				}
				catch (Exception e)
				{
					ExceptionHelp.GenerateException(this, "IsUrlValid", e);
				}
			}
			finally
			{
				base.Url = previousUrl;
			}
			return isValid;
		}

		/// <summary>
		/// Returns an array of children under the specified parent.
		/// </summary>
		/// <param name="parent">The parent node to get the children for.</param>
		/// <param name="childrenArray">The array of children under the specified parent.</param>
		public void GetChildren(string parent, out ArrayList childrenArray)
		{
			childrenArray = null;
			try
			{
				// Setting Url here changes the browser's current position for later parameterless
				// GetChildren, GoDown and GoUp calls.
				Url = parent;
				GetChildren(out childrenArray);
			}
			catch ( GeneralException ge )
			{
				ExceptionHelp.ReThrowException(this, "GetChildren", ge);
			}
			catch (Exception e)
			{
				ExceptionHelp.GenerateException(this, "GetChildren", e);
			}
		}

		/// <summary>
		/// Returns an array of RobObjectInfo instances given the parent URL. Use this method when not
		/// using GoDown() and GoUp(). Same substructure as ArrayList overload but avoids explicit casting
		/// from Object instance.
		/// </summary>
		/// <param name="parent">Parent URL.</param>
		/// <param name="robObjectsInfo">Array of children.</param>
		public void GetChildren(string parent, out RobObjectInfo[] robObjectsInfo)
		{
			robObjectsInfo = null;
			try
			{
				Url = parent;
				GetChildren(out robObjectsInfo);
			}
			catch ( GeneralException ge )
			{
				ExceptionHelp.ReThrowException(this, "GetChildren", ge);
			}
			catch (Exception e)
			{
				ExceptionHelp.GenerateException(this, "GetChildren", e);
			}
		}

		/// <summary>
		/// Returns the children of the current URL as an ArrayList of RobObjectInfo instances.
		/// </summary>
		/// <param name="childrenArray">The array of children under the current URL.</param>
		public void GetChildren(out ArrayList childrenArray)
		{
			childrenArray = null;
			try
			{
				RobObjectInfo [] childrenInfo;
				GetChildren(out childrenInfo);
				// Converts the typed result so that each element is a boxed RobObjectInfo.
				childrenArray = new ArrayList(childrenInfo.Length);
				foreach ( RobObjectInfo childInfo in childrenInfo )
				{
					childrenArray.Add(childInfo);
				}
			}
			catch ( GeneralException ge )
			{
				ExceptionHelp.ReThrowException(this, "GetChildren", ge);
			}
			catch (Exception e)
			{
				ExceptionHelp.GenerateException(this, "GetChildren", e);
			}
		}

		/// <summary>
		/// Call this method if you are not using GoDown() and GoUp() to navigate through the domains.
		/// Rather use the Url property and set it to the parent domain you want to browse. The returned
		/// array of RobObjectInfo will then contain Info about the child domains.
		/// </summary>
		/// <param name="robObjectsInfo">Array of children objects.</param>
		public void GetChildren(out RobObjectInfo [] robObjectsInfo)
		{
			int hr = 0;
			robObjectsInfo = null;
			IntPtr sourceReference;
			int total;
			int size;
			RobObjectInternal rObj;
			RobObjectInfoType typeEnum;
			string bstr;
			ReturnCodeRobAPI[] skipCodes;			
			try
			{
				lock (_oLocker)
				{
					total = 0;
					// The lock is static, so all ObjectBrowser instances share it and native
					// GetChildren calls never overlap, even across different clients.
					hr = GetChildrenEx(_client, Url, out sourceReference, out total, out size);
					if (hr >= 0)
					{
						IntPtr currentReference = sourceReference;
						// A success with a null pointer leaves an array of total default entries,
						// with null names and NotDefined types, rather than returning null.
						robObjectsInfo = new RobObjectInfo[total];
						try
						{
							if (sourceReference != IntPtr.Zero)
							{
								// the returned pointer refers to total consecutive instances of the native structure
								for (int i = 0; i < total; i++)
								{
									// Reads element i from the advancing pointer, while
									// currentReference keeps the array start so that FreeArray
									// receives the address the native call returned.
									rObj = (RobObjectInternal)Marshal.PtrToStructure(sourceReference, typeof(RobObjectInternal));
									bstr = Marshal.PtrToStringUni(rObj.bstrPtr);
									typeEnum = ParseObjectInfoType(rObj.intType);
									robObjectsInfo[i] = new RobObjectInfo(bstr, typeEnum, Url);
									// make the pointer point to the next element within the array
									sourceReference = new IntPtr(sourceReference.ToInt64() + size);
								}
							}
						}
						finally
						{
							// Runs whenever GetChildrenEx succeeds, even if marshalling an element
							// throws. The native array is freed exactly once, with the start
							// pointer and the original count.
							FreeArray(currentReference, total);
						}
					}
				}
			}
			catch (Exception e)
			{
				ExceptionHelp.GenerateException(this, "GetChildren", e);
			}

			// This is checked outside the lock and the catch, so a failing native code is reported
			// after the native array handling has finished.
			if (hr < 0)
			{
				// These two return codes are passed as skip codes to the exception helper, while
				// every other negative code goes through the normal error path.
				skipCodes = new ReturnCodeRobAPI [] {
														unchecked((ReturnCodeRobAPI)(-1073414146)),
														unchecked((ReturnCodeRobAPI)(-1073445866))
				};
				ExceptionHelp.GenerateException(this, "GetChildren", (ReturnCodeRobAPI)hr, skipCodes, GetLastError(_client, hr));
			}
		}

		/// <summary>
		/// GoDown() and GoUp() are utility methods to navigate through the object domains. Another
		/// alternative is to set the Url property. 
		/// </summary>
		/// <param name="subDomain">The domain to jump into.</param>
		public void GoDown(string subDomain)
		{
			try
			{
				StringBuilder stringBuilder = new StringBuilder(Url);
				// Adds a separator only when one is missing. For example, "RAPID/" plus "T_ROB1"
				// gives "RAPID/T_ROB1", and "RAPID" plus "T_ROB1" gives the same result.
				if ( !Url.EndsWith(@"/") )
				{
					stringBuilder.Append(@"/");
				}
				stringBuilder.Append(subDomain);
				Url = stringBuilder.ToString();
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException(this, "GoDown", e);
			}
		}

		/// <summary>
		/// GoDown() and GoUp() are utility methods to navigate through the object domains. Another
		/// alternative is to set the Url property. 
		/// </summary>
		public void GoUp()
		{
			try
			{
				StringBuilder stringBuilder = new StringBuilder(Url);
				// A trailing slash is dropped first so that "RAPID/T_ROB1/" also goes up to
				// "RAPID".
				if ( Url.EndsWith(@"/") )
				{
					stringBuilder.Remove(Url.Length - 1, 1);
				}
				int lastSlashIndex = stringBuilder.ToString().LastIndexOf(@"/");
				// A URL with no slash is left unchanged, so GoUp at the top level keeps the same
				// URL.
				if ( lastSlashIndex != -1 )
				{
					stringBuilder.Remove(lastSlashIndex, stringBuilder.Length - lastSlashIndex);
				}
				Url = stringBuilder.ToString();
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException(this, "GoUp", e);
			}
		}

		/// <summary>
		/// Maps a native type number to the enum by its position. Values from 0 to NoOfTypes - 1
		/// map directly, and anything else, including negative values, gives NotDefined.
		/// </summary>
		private static RobObjectInfoType ParseObjectInfoType(int type)
		{
			try
			{
				int index = 0;
				RobObjectInfoType typeEnum = RobObjectInfoType.NotDefined;
				while (typeEnum < RobObjectInfoType.NoOfTypes)
				{
					if (index == type)
					{
						return typeEnum;
					}
					++typeEnum;
					++index;
				}
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException("ObjectBrowser.cs", "ParseObjectInfoType", e);
			}
			return RobObjectInfoType.NotDefined;
		}
		#endregion
		#region Internal methods
		internal static string GetLastError(int client, int hRes)
		{
			// This default message is returned when the native lookup fails or throws.
			string message = String.Format("RobAPI return code: {0}", hRes.ToString());
			try
			{
				IntPtr pErrMsg = IntPtr.Zero;
				if (GetLastErrorInfo(client, ref pErrMsg) >= 0)
				{
					// The native string is copied into managed memory before FreeString releases
					// it, so the order of these two calls matters.
					message = Marshal.PtrToStringUni(pErrMsg);
					FreeString(pErrMsg);
				}
			}
			catch(Exception)
			{
			}
			return message;
		}

		internal static string GetLastErrorGeneral(int hRes)
		{
			string message = String.Format("RobAPI return code: {0}", hRes.ToString());
			try
			{
				IntPtr pErrMsg = IntPtr.Zero;
				if (GetLastErrorInfoGeneral(ref pErrMsg) >= 0)
				{
					message = Marshal.PtrToStringUni(pErrMsg);
					FreeString(pErrMsg);
				}
			}
			catch(Exception)
			{
			}
			return message;
		}
		#endregion 

		#region IDisposable Members
		void IDisposable.Dispose()
		{
			base.Dispose();
		}
		#endregion 

		#region Private struct
		/// <summary>
		/// The layout must match the native element, a string pointer followed by an int with
		/// 4-byte packing. The stride, however, comes from the size reported by the native call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=4, CharSet=CharSet.Unicode)]
		private struct RobObjectInternal
		{
			public IntPtr bstrPtr;
			public int intType;

			// Parameterless Constructors not supported by the c#-compiler, we have to initialize by
			// our own with a dummy parameter
			public RobObjectInternal(int dummy)
			{
				bstrPtr = IntPtr.Zero;
				intType = 0;
			}
		}
		#endregion
	}

	/// <summary>
	/// Helper structure representing information about an RAPID domain object, i.e. all children
	/// of the domains RAPID, IO, CFG, ELOG etc. This object is important in the context of browsing
	/// since the GetChildren method returns an array of RobObjectInfo objects.
	/// </summary>
	internal struct RobObjectInfo
	{
		#region Private data
		private string _name;
		private RobObjectInfoType _type;
		private string _url;
		#endregion

		#region Public properties
		public string Name
		{
			get { return _name; }
		}

		public RobObjectInfoType Type
		{
			get { return _type; }
		}

		public string Url
		{
			get { return _url; }
		}

		#endregion

		#region Internal constructors
		internal RobObjectInfo(string name, RobObjectInfoType type, string parentUrl)
		{
			_name = name;
			_type = type;
			_url = String.Empty;
			try
			{
				StringBuilder stringBuilder = new StringBuilder(parentUrl);
				// Adds a separator only when one is missing, as GoDown does. For example, "RAPID"
				// or "RAPID/" and "T_ROB1" give "RAPID/T_ROB1".
				if ( !parentUrl.EndsWith(@"/") )
				{
					stringBuilder.Append(@"/");
				}
				stringBuilder.Append(name);
				_url = stringBuilder.ToString();
			}
			catch(Exception e)
			{
				ExceptionHelp.GenerateException(this, "RobObjectInfo", e);
			}
		}
		#endregion
	}

	/// <summary>
	/// The type of a browsed object. This type is used in the RobObjectInfo structure.
	/// </summary>
	internal enum RobObjectInfoType
	{
		NotDefined = 0,
		Controller,
		Cfg,
		IOSystem,
		Rapid,
		MotionSystem,
		Elogs,
		Devices,
		InfoStream,
		Elog,
		RapidTask,
		ProgramModule,
		SystemModule,
		RapidFunction,
		RapidProcedure,
		RapidTrap,
		MechUnit,
		MechUnits,
		MotionGroup,
		MotionGroups,
		CfgDomain,
		CfgDomainType,
		IOSignals,
		IOSignalDI,
		IOSignalDO,
		IOSignalGI,
		IOSignalGO,
		IOSignalAI,
		IOSignalAO,
		IOBuses,
		IOBus,
		IOUnit,
		CfgInstanceName,
		CfgInstanceIndex,
		JointRotating,
		JointLinear,
		CfgInstanceNameWP,
		CfgInstanceIndexWP,
		Streams,
		DeviceId,
		DevicePropertyId_Int,
		DevicePropertyId_String,
		DevicePropertyId_TextId,
		DynamicModule,
		DynamicSystemModule,

		/// <summary>
		/// Values are positional, and ParseObjectInfoType relies on the native numbering matching
		/// this order. Inserting members shifts every later value.
		/// </summary>
		NormalMotionTask,
		NormalNonMotionTask,
		StaticTask,
		SemiStaticTask,

		/// <summary>
		/// Marks the number of types and is used as the upper bound in ParseObjectInfoType, so it
		/// must stay last.
		/// </summary>
		NoOfTypes
	}
}
