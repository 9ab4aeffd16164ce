// Stand-in for the Thinktecture abstractions, which no registry serves: the file stream abstraction.
using System;

namespace Thinktecture.IO
{
	public interface IFileStream : IAbstraction, IDisposable
	{
	}
}
