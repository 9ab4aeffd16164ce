// Stand-in for the Thinktecture abstractions, which no registry serves: the directory abstraction.
namespace Thinktecture.IO
{
	public interface IDirectory
	{
		void Delete(string path, bool recursive);
	}
}
