using System;
using System.IO;

namespace RootPaApp
{
	// installs what the service depends on: the native device library that McApi loads
	public class DependencyInstallation
	{
		// the root of the file system that the service runs from, ending in a separator
		public string getSystemRoot()
		{
			return Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
		}

		// copies each file of the Dependencies folder beside RootPaApp.exe, where McApi loads it,
		// unless the copy there is as new
		public void DoInstallation()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			foreach (string file in Directory.GetFiles(Path.Combine(dir, "Dependencies")))
			{
				string target = Path.Combine(dir, Path.GetFileName(file));
				if (File.GetLastWriteTimeUtc(target) < File.GetLastWriteTimeUtc(file))
				{
					File.Copy(file, target, true);
					Log.d("Installed " + target);
				}
				else
				{
					Log.d(target + " is up to date");
				}
			}
		}
	}
}
