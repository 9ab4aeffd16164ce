using System.IO.Compression;

namespace Evvovik.IO
{
	public interface IZipUtility
	{
		void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory);
	}
}
