using System.IO;
using Thinktecture.IO;

namespace Evvovik.IO
{
	public interface IFileSystem
	{
		bool DirectoryExists(string path);

		void CreateDirectory(string path);

		void DeleteDirectory(string path);

		bool FileExists(string path);

		void DeleteFile(string path);

		IFileStream Open(string path, FileMode mode, FileAccess access, FileShare share);
	}
}
