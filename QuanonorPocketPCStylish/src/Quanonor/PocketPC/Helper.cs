/*
 * Creates a directory after first creating any missing ancestors, recursing up to the nearest
 * existing parent.
 */
using System.IO;

namespace Quanonor.PocketPC
{
	/// <summary>
	/// File system helper.
	/// </summary>
	class Helper
	{
		public static void CreateDirectoryRecursive(DirectoryInfo di)
		{
			if (!Directory.Exists(di.FullName))
			{
				CreateDirectoryRecursive(di.Parent);
				di.Create();
			}
		}
	}
}
