// Stand-in for the Thinktecture abstractions, which no registry serves: wraps System.IO.FileStream.
using System;
using System.IO;

namespace Thinktecture.IO
{
	public class FileStreamAdapter : IFileStream
	{
		private readonly FileStream _stream;

		public FileStreamAdapter(FileStream stream)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));

			_stream = stream;
		}

		public object Implementation => _stream;

		public void Dispose()
		{
			_stream.Dispose();
		}
	}
}
