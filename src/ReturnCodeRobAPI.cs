namespace DRAVEVIO.Robotics.Dcl
{
	/// <summary>
	/// A return code of the native RobAPI calls. A value below 0 means failure.
	/// </summary>
	internal enum ReturnCodeRobAPI : int
	{
	}
}
