using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService
{
	public interface ILogPackageSender
	{
		Task<LogPackageSenderResult> SendAsync(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken);
	}
}
