/*
 * Contract for uploading one encrypted log package and clearing upload leftovers at application
 * start.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public interface IUploadManager
	{
		Task<UploadResult> UploadFile(IEncryptedLogPackage package, bool omitProgressTracking,
			CancellationToken cancellationToken);

		void OnAppStart();
	}
}
