using System;

namespace Evvovik.IO
{
	public class TempDataDirectory : ITempDataDirectory
	{
		public string DirPath { get; }

		public TempDataDirectory(string dirPath)
		{
			if (dirPath == null)
				throw new ArgumentNullException(nameof(dirPath));

			DirPath = dirPath;
		}
	}
}
