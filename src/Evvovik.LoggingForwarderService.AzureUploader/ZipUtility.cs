using System.IO.Compression;

namespace Evvovik.IO
{
	public class ZipUtility : IZipUtility
	{
		public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory)
		{
			ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName, compressionLevel, includeBaseDirectory);
		}
	}
}
