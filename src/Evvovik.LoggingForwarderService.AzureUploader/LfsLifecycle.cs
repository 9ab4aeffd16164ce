using System.Threading;

namespace Evvovik.LoggingForwarderService.Lifecycle
{
	public class LfsLifecycle : ILfsLifecycle
	{
		private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

		public CancellationToken CancellationToken => _stopping.Token;

		public void Stop()
		{
			_stopping.Cancel();
		}
	}
}
