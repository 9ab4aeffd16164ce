using System.IO;
using Thinktecture.IO;

namespace Evvovik.IO
{
	public class FileSystem : IFileSystem
	{
		public bool DirectoryExists(string path)
		{
			return Directory.Exists(path);
		}

		public void CreateDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		public void DeleteDirectory(string path)
		{
			Directory.Delete(path, recursive: true);
		}

		public bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public void DeleteFile(string path)
		{
			File.Delete(path);
		}

		public IFileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
		{
			return new FileStreamAdapter(new FileStream(path, mode, access, share));
		}
	}
}
