// Stand-in for the Thinktecture abstractions, which no registry serves: gives back the wrapped .NET object.
namespace Thinktecture
{
	public static class AbstractionExtensions
	{
		public static T ToImplementation<T>(this IAbstraction abstraction)
		{
			return (T)abstraction?.Implementation;
		}
	}
}
