using System.Threading;

namespace Evvovik.LoggingForwarderService.Lifecycle
{
	public interface ILfsLifecycle
	{
		CancellationToken CancellationToken { get; }
	}
}
