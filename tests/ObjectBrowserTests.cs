/*
 * Tests ObjectBrowser against object trees written as "name type" lines to a temporary file, whose
 * path is put into ADAPT_OBJECTBROWSER_TREE before each browser is built. Open deletes the file as
 * soon as the constructor returns, so every later call relies on what the constructor read. Each
 * test asserts one behaviour: listing children, moving Url, checking URLs, failing with the native
 * code, or mapping type numbers.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace DRAVEVIO.Robotics.Dcl.Tests
{
	/// <summary>
	/// Tests of ObjectBrowser through the controller stand-in in stubs/. They share the process's
	/// ADAPT_OBJECTBROWSER_TREE, so they stay in this one class, which xunit runs in sequence.
	/// </summary>
	public class ObjectBrowserTests
	{
		#region Helpers
		/// <summary>
		/// setenv changes the process environment that native code reads; the third argument 1
		/// replaces any value that an earlier test set.
		/// </summary>
		[DllImport("libc", EntryPoint="setenv")]
		private static extern int SetEnv(string name, string value, int overwrite);

		/// <summary>
		/// Each entry is a slash-separated path and a type number, so the top level holds RAPID and
		/// IO, and RAPID holds T_ROB1 and T_ROB2.
		/// </summary>
		private static readonly string[] _tree = {
			"RAPID 4", "RAPID/T_ROB1 10", "RAPID/T_ROB1/MainModule 11", "RAPID/T_ROB2 10", "IO 3"
		};

		/// <summary>
		/// Points the stand-in at a tree file, which is gone again when this returns, and connects.
		/// </summary>
		private static ObjectBrowser Open(params string[] lines)
		{
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllLines(path, lines);
				SetEnv("ADAPT_OBJECTBROWSER_TREE", path, 1);
				return new ObjectBrowser();
			}
			finally
			{
				// The finally deletes the file even when the constructor throws.
				File.Delete(path);
			}
		}
		#endregion

		#region Tests
		[Fact]
		public void OpenAndClose()
		{
			ObjectBrowser browser = Open(_tree);
			RobObjectInfo[] children;
			browser.GetChildren(String.Empty, out children);
			Assert.Equal(new[] { "RAPID", "IO" }, Array.ConvertAll(children, c => c.Name));

			IDisposable disposable = browser;
			disposable.Dispose();
			// Once disposed, GetChildren is expected to throw, and the second Dispose below must
			// not throw.
			Assert.Throws<GeneralException>(() => browser.GetChildren("RAPID", out children));
			disposable.Dispose();

			// A fresh Guid name gives a path that cannot exist, so the constructor is expected to
			// fail with that path in its message.
			string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			SetEnv("ADAPT_OBJECTBROWSER_TREE", missing, 1);
			GeneralException ge = Assert.Throws<GeneralException>(() => new ObjectBrowser());
			Assert.Contains(missing, ge.Message);
		}

		[Fact]
		public void GetChildrenListsNamesTypesAndUrls()
		{
			ObjectBrowser browser = Open(_tree);
			RobObjectInfo[] children;
			browser.GetChildren("RAPID", out children);
			Assert.Equal(new[] { "T_ROB1", "T_ROB2" }, Array.ConvertAll(children, c => c.Name));
			Assert.All(children, c => Assert.Equal(RobObjectInfoType.RapidTask, c.Type));
			Assert.Equal(new[] { "RAPID/T_ROB1", "RAPID/T_ROB2" }, Array.ConvertAll(children, c => c.Url));

			// A parent with a trailing "/" gives the same children, with no double slash in their URLs.
			ArrayList list;
			browser.GetChildren("RAPID/", out list);
			Assert.Equal(children, list.ToArray(typeof(RobObjectInfo)));
		}

		[Fact]
		public void MovesAndListsAtTheCurrentUrl()
		{
			ObjectBrowser browser = Open(_tree);
			RobObjectInfo[] children;
			// GoDown appends the child to the current Url with one slash, and GetChildren without
			// a URL lists the children of Url.
			browser.Url = "RAPID";
			browser.GoDown("T_ROB1");
			Assert.Equal("RAPID/T_ROB1", browser.Url);
			browser.GetChildren(out children);
			Assert.Equal(RobObjectInfoType.ProgramModule, Assert.Single(children).Type);

			browser.GoUp();
			Assert.Equal("RAPID", browser.Url);
			browser.GetChildren(out children);
			Assert.Equal(2, children.Length);
		}

		[Fact]
		public void IsUrlValidRestoresTheUrl()
		{
			ObjectBrowser browser = Open(_tree);
			// IsUrlValid must leave Url as it was, whether the answer is true or false.
			Assert.True(browser.IsUrlValid("RAPID/T_ROB1"));
			Assert.Equal(String.Empty, browser.Url);

			browser.Url = "IO";
			Assert.False(browser.IsUrlValid("RAPID/T_ROB9"));
			Assert.Equal("IO", browser.Url);
		}

		[Fact]
		public void FailingBrowseThrowsTheControllersLastError()
		{
			ObjectBrowser browser = Open(_tree);
			RobObjectInfo[] children;
			GeneralException ge = Assert.Throws<GeneralException>(() => browser.GetChildren("RAPID/T_ROB9", out children));
			Assert.Contains("RAPID/T_ROB9", ge.Message);
			// Per ReturnCodeRobAPI, a value below 0 marks failure.
			Assert.True((int)ge.ReturnCode < 0);
		}

		[Fact]
		public void TypeNumbersOutsideTheEnumAreNotDefined()
		{
			// With last = NoOfTypes - 1, type last maps to SemiStaticTask, while last + 1, -1 and
			// 0 all map to NotDefined.
			int last = (int)RobObjectInfoType.NoOfTypes - 1;
			ObjectBrowser browser = Open("A " + last, "B " + (last + 1), "C -1", "D 0");
			RobObjectInfo[] children;
			browser.GetChildren(String.Empty, out children);
			Assert.Equal(new[] { RobObjectInfoType.SemiStaticTask, RobObjectInfoType.NotDefined, RobObjectInfoType.NotDefined, RobObjectInfoType.NotDefined },
				Array.ConvertAll(children, c => c.Type));
		}
		#endregion
	}
}
