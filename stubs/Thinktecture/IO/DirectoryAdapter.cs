// Stand-in for the Thinktecture abstractions, which no registry serves: wraps System.IO.Directory.
using System.IO;

namespace Thinktecture.IO
{
	public class DirectoryAdapter : IDirectory
	{
		public void Delete(string path, bool recursive)
		{
			Directory.Delete(path, recursive);
		}
	}
}
