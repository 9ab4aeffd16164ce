// Stand-in for the Thinktecture abstractions, which no registry serves: an abstraction that wraps a .NET object.
namespace Thinktecture
{
	public interface IAbstraction
	{
		object Implementation { get; }
	}
}
