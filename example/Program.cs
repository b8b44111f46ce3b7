using System;

namespace DRAVEVIO.Robotics.Dcl.Example
{
	/// <summary>
	/// Tells for each URL on the command line whether it can be browsed, and lists its children.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			try
			{
				foreach (string url in args)
				{
					using (ObjectBrowser browser = new ObjectBrowser())
					{
						if (!browser.IsUrlValid(url))
						{
							Console.WriteLine("{0}: not browsable", url);
							continue;
						}
						Console.WriteLine("{0}: browsable", url);
						RobObjectInfo[] children;
						browser.GetChildren(url, out children);
						foreach (RobObjectInfo child in children)
						{
							Console.WriteLine("\t{0}\t{1}\t{2}", child.Name, child.Type, child.Url);
						}
					}
				}
			}
			catch (GeneralException ge)
			{
				Console.WriteLine("GeneralException from {0}: {1}", ge.Source, ge.Message);
				return 1;
			}
			return 0;
		}
	}
}
