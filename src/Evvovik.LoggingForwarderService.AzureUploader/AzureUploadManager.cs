/*
 * Runs the whole upload of one encrypted log package. UploadFile moves the work to the thread pool
 * under a token linked to the service lifecycle. UploadPackage fetches the client's signature and
 * creates a work folder for this upload. UploadFileInternal serializes the package into that
 * folder, zips it and streams the zip to blob storage, optionally recording progress. The queue
 * uploader then posts the file name. All work files live under one package directory in the temp
 * data folder, which the constructor creates and OnAppStart clears. HttpStatusCode.SeeOther is
 * used here to mean the upload was cancelled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Evvovik.IO;
using Evvovik.Json;
using Evvovik.LoggingForwarderService.Lifecycle;
using Thinktecture;
using Thinktecture.IO;


namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class AzureUploadManager : IUploadManager
	{
		private readonly ILogger _logger;
		private readonly SharedAccessSignatureManager _sasManager;
		private readonly AzureBlobUploader _blobUploader;
		private readonly AzureQueueUploader _queueUploader;
		private readonly IJsonUtility _jsonUtility;
		private readonly ILoggingForwarderServiceRepository _loggingForwarderServiceRepository;
		private readonly IDateTimeProvider _dateTimeProvider;
		private readonly IFileSystem _fileSystem;
		private readonly IZipUtility _zipUtility;
		private readonly IDirectory _directory;
		private readonly ILfsLifecycle _lfsLifecycle;
		private readonly ILifetimeScope _container;
		private readonly string _packageDirPath;

		public AzureUploadManager(ILogger logger, SharedAccessSignatureManager sasManager, AzureBlobUploader blobUploader,
								AzureQueueUploader queueUploader, IJsonUtility jsonUtility,
								ILoggingForwarderServiceRepository loggingForwarderServiceRepository, ITempDataDirectory tempDataDir,
								IDateTimeProvider dateTimeProvider, IFileSystem fileSystem,
								IZipUtility zipUtility, IDirectory directory, ILfsLifecycle lfsLifecycle,
								ILifetimeScope container)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));
			if (sasManager == null)
				throw new ArgumentNullException(nameof(sasManager));
			if (blobUploader == null)
				throw new ArgumentNullException(nameof(blobUploader));
			if (queueUploader == null)
				throw new ArgumentNullException(nameof(queueUploader));
			if (jsonUtility == null)
				throw new ArgumentNullException(nameof(jsonUtility));
			if (loggingForwarderServiceRepository == null)
				throw new ArgumentNullException(nameof(loggingForwarderServiceRepository));
			if (dateTimeProvider == null)
				throw new ArgumentNullException(nameof(dateTimeProvider));
			if (fileSystem == null)
				throw new ArgumentNullException(nameof(fileSystem));
			if (zipUtility == null)
				throw new ArgumentNullException(nameof(zipUtility));
			if (directory == null)
				throw new ArgumentNullException(nameof(directory));
			if (lfsLifecycle == null)
				throw new ArgumentNullException(nameof(lfsLifecycle));
			if (container == null)
				throw new ArgumentNullException(nameof(container));

			_logger = logger;
			_sasManager = sasManager;
			_blobUploader = blobUploader;
			_queueUploader = queueUploader;
			_jsonUtility = jsonUtility;
			_loggingForwarderServiceRepository = loggingForwarderServiceRepository;
			_dateTimeProvider = dateTimeProvider;
			_fileSystem = fileSystem;
			_zipUtility = zipUtility;
			_directory = directory;
			_lfsLifecycle = lfsLifecycle;
			_container = container;
			_packageDirPath = Path.Combine(tempDataDir.DirPath, $"{nameof(AzureUploadManager)}_packages");

			EnsureFolder(fileSystem);
		}

		/// <summary>
		/// Deletes the package directory with any work folders or zip files left behind. A failure
		/// is only logged as a warning, so startup continues.
		/// </summary>
		public void OnAppStart()
		{
			try
			{
				if (_fileSystem.DirectoryExists(_packageDirPath))
				{
					_directory.Delete(_packageDirPath, recursive: true);
				}
			}
			catch (Exception e)
			{
				_logger.LogWarning(0, e, "Cleanup of temp folder for azure upload manager failed. " +
					"Path: {path}", _packageDirPath);
			}
		}

		private void EnsureFolder(IFileSystem fileSystem)
		{
			if (!fileSystem.DirectoryExists(_packageDirPath))
			{
				fileSystem.CreateDirectory(_packageDirPath);
			}
		}

		public async Task<UploadResult> UploadFile(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
		{
			if (package == null)
				throw new ArgumentNullException(nameof(package));

			// The linked token cancels when either the service lifecycle stops or the caller
			// cancels. The await stays inside the using block so the source is not disposed while
			// the upload still uses its token.
			using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_lfsLifecycle.CancellationToken, cancellationToken))
			{
				var token = cts.Token;
				return await Task.Run(() => UploadPackage(package, omitProgressTracking, token), token);
			}
		}

		private async Task<UploadResult> UploadPackage(IEncryptedLogPackage package, bool omitProgressTracking, CancellationToken cancellationToken)
		{
			_logger.LogTrace($"{nameof(AzureUploadManager)}.{nameof(UploadPackage)}: Uploading package for Client ID: {package.ClientId}");

			// An invalid result is either the UnknownClientId instance, compared by reference,
			// which yields NotFound without throwing, or some other failed lookup, which throws.
			var keyConfig = await _sasManager.GetKeysForClientId(package.ClientId);
			if (!keyConfig.IsValid)
			{
				if (keyConfig == SharedAccessSignatureDto.UnknownClientId)
				{
					_logger.LogError("{Method}: Client id is unknown. Package ClientId: {PackageClientId}", $"{nameof(AzureBlobUploader)}.{nameof(UploadPackage)}", package.ClientId);
					return new UploadResult(HttpStatusCode.NotFound, "Unknown client id: " + package.ClientId);
				}
				_logger.LogError("{Method}: No valid shared access signature was provided. Package ClientId: {PackageClientId}", $"{nameof(AzureBlobUploader)}.{nameof(UploadPackage)}", package.ClientId);
				throw new Exception("No shared access signature (SAS) available for blob upload.");
			}

			// The name joins the UTC time, to five fractional digits, with a 32-digit GUID so that
			// concurrent uploads get distinct folders. The same name plus ".zip" becomes the blob
			// name.
			var folderName = $"{_dateTimeProvider.GetCurrentUtc().ToString("yyyy-MM-dd_HH-mm-ss-fffff")}-{Guid.NewGuid().ToString("N")}";
			var folderPath = Path.Combine(_packageDirPath, folderName);

			_fileSystem.CreateDirectory(folderPath);
			try
			{
				var zipFileName = $"{folderName}.zip";
				var result = await UploadFileInternal(folderPath, zipFileName, package, omitProgressTracking, keyConfig, cancellationToken);
				// The queue message is posted only after a successful blob upload and only if no
				// abort was flagged for the package. A cancelled (SeeOther) or failed result is
				// returned as is.
				if (result.StatusCode != HttpStatusCode.OK || UploadAbortRequested(package))
				{
					return result;
				}

				return await _queueUploader.UploadFileMetaData(keyConfig, zipFileName);
			}
			catch (Exception ex)
			{
				_logger.LogError(0, ex, "Error during uploading an encrypted log package to Azure.");
				throw;
			}
			finally
			{
				// UploadFileInternal deletes the folder after zipping, so the folder is only still
				// present when an earlier step stopped. A failed delete is logged, not thrown, so
				// it cannot replace the upload result.
				try
				{
					if (_fileSystem.DirectoryExists(folderPath))
					{
						_fileSystem.DeleteDirectory(folderPath);
					}
				}
				catch (Exception e)
				{
					_logger.LogWarning(0, e, "Error during deletion of an obsolete file.");
				}
			}
		}

		private async Task<UploadResult> UploadFileInternal(string folderPath, string zipFileName, IEncryptedLogPackage package, bool omitProgressTracking, SharedAccessSignatureDto keyConfig, CancellationToken cancellationToken)
		{
			// package.json is written inside the work folder, while the zip goes to the parent
			// package directory so it is not inside the folder being compressed.
			var packageFilePath = Path.Combine(folderPath, "package.json");
			var zipFilePath = Path.Combine(_packageDirPath, zipFileName);

			try
			{
				using (var stream = _fileSystem.Open(packageFilePath, FileMode.Create,
					FileAccess.ReadWrite, FileShare.ReadWrite))
				{
					var settings = new JsonSerializerSettings()
					{
						Converters =
						{
							new PayloadConverter(_fileSystem, _dateTimeProvider, folderPath)
						}
					};
					_jsonUtility.Serialize(stream, package, settings);
				}
				// Cancellation is checked between the slow steps and reported as a SeeOther result
				// rather than an exception.
				if (cancellationToken.IsCancellationRequested)
				{
					return new UploadResult(HttpStatusCode.SeeOther, message: "Upload cancelled.");
				}

				// With includeBaseDirectory false, the folder's contents sit at the root of the
				// zip.
				_zipUtility.CreateFromDirectory(folderPath, zipFilePath, CompressionLevel.Optimal,
					includeBaseDirectory: false);
				_fileSystem.DeleteDirectory(folderPath);
				if (cancellationToken.IsCancellationRequested)
				{
					return new UploadResult(HttpStatusCode.SeeOther, message: "Upload cancelled.");
				}

				using (var fileStream = _fileSystem.Open(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var progressableStream = new ProgressableStream(_dateTimeProvider, fileStream.ToImplementation<Stream>()))
				{
					// Tracking is skipped when the caller asks for that, or when
					// PrepareUploadProgressTracking returns null for an empty package id.
					var progress = omitProgressTracking ? null : PrepareUploadProgressTracking(package.PackageId, progressableStream);
					EventHandler<StreamProgressEventArgs> onBytesRead = null;
					ILifetimeScope scope = null;

					if (progress != null)
					{
						// The BytesRead handler uses its own repository, resolved from a child
						// lifetime scope that lasts only for this upload. The finally block below
						// disposes that scope and unsubscribes the handler.
						scope = _container.BeginLifetimeScope();
						var repo = scope.Resolve<ILoggingForwarderServiceRepository>();

						onBytesRead = (s, e) => HandleUploadProgress(e, package.PackageId, progress, repo);
						progressableStream.BytesRead += onBytesRead;
					}

					try
					{
						return await _blobUploader.UploadFile(keyConfig, zipFileName, progressableStream, cancellationToken);
					}
					catch (Microsoft.WindowsAzure.Storage.StorageException ex)
					{
						// The storage client reports cancellation as a StorageException wrapping
						// OperationCanceledException, and that case becomes SeeOther. Other
						// storage errors become InternalServerError with the exception text;
						// exceptions of other types propagate.
						if (ex.InnerException is OperationCanceledException)
						{
							_logger.LogInformation(0, ex, "Upload of {id} has been cancelled. File: {file}", package.PackageId, zipFileName);
							return new UploadResult(HttpStatusCode.SeeOther, message: "Upload cancelled.");
						}
						_logger.LogInformation(0, ex, "Upload of {id} failed. File: {file}", package.PackageId, zipFileName);
						return new UploadResult(HttpStatusCode.InternalServerError, message: ex.ToString());
					}
					finally
					{
						scope?.Dispose();
						progressableStream.BytesRead -= onBytesRead;
					}
				}
			}
			finally
			{
				// The zip is removed in every outcome: success, cancellation or exception.
				if (_fileSystem.FileExists(zipFilePath))
				{
					_fileSystem.DeleteFile(zipFilePath);
				}
			}
		}

		/// <summary>
		/// Only packages with a non-empty id have progress records. This reads the stored record's
		/// AbortRequested flag after the blob upload has finished.
		/// </summary>
		private bool UploadAbortRequested(IEncryptedLogPackage package)
		{
			if (package.PackageId != Guid.Empty)
			{
				var progress = _loggingForwarderServiceRepository.TryGetUploadProgress(package.PackageId);
				if (progress != null && progress.AbortRequested)
				{
					_logger.LogInformation("Uploading package '{id}' should be aborted: Skipping upload of metadata for package.", package.PackageId);
					return true;
				}
			}
			return false;
		}

		private UploadProgress PrepareUploadProgressTracking(Guid packageId, Stream progressableStream)
		{
			// An empty package id means no record is created and the upload runs untracked.
			if (packageId == Guid.Empty)
			{
				return null;
			}
			var progress = new UploadProgress
			{
				UniqueId = packageId,
				TotalBytesToTransfer = progressableStream.Length,
				TotalBytesTransferred = 0,
				PercentTransferred = 0,
				EstimatedUploadEnd = null,
				UploadStarted = DateTime.UtcNow
			};
			// The initial record, with zero bytes sent and the total file length, is stored before
			// any bytes are read.
			_loggingForwarderServiceRepository.AddOrUpdate(progress);
			return progress;
		}

		private void HandleUploadProgress(StreamProgressEventArgs eventArgs, Guid packageId, UploadProgress progress, ILoggingForwarderServiceRepository repo)
		{
			if (eventArgs == null)
			{
				throw new ArgumentNullException(nameof(eventArgs));
			}
			if (progress == null)
			{
				throw new ArgumentNullException(nameof(progress));
			}
			if (repo == null)
			{
				throw new ArgumentNullException(nameof(repo));
			}

			// An event at the same position as the last stored value, with under one percent
			// difference, is ignored.
			if (progress.TotalBytesTransferred == eventArgs.StreamPosition &&
				Math.Abs(progress.PercentTransferred - eventArgs.ProgressInPercent) < 1)
			{
				return;
			}
			// Otherwise the record is updated only when progress moved at least 0.25 percent or at
			// least 1 MiB (1,048,576 bytes), or when the stream reached its end. For example, if
			// the last stored value is 10% at 2 MiB, an event at 10.1% and 2.5 MiB is dropped, but
			// one at 10.1% and 3 MiB is stored.
			if (!(Math.Abs(eventArgs.ProgressInPercent - progress.PercentTransferred) >= 0.25 ||
				Math.Abs(eventArgs.StreamPosition - progress.TotalBytesTransferred) >= 1024 * 1024 ||
				eventArgs.StreamPosition == eventArgs.StreamLength))
			{
				return;
			}

			_logger.LogDebug("Progress of '{packageId}': {percent}%, estimated end: '{estimatedEnd}'. Bytes read: '{read}', from '{length}'.",
				packageId, eventArgs.ProgressInPercent, eventArgs.EstimatedEndTime, eventArgs.StreamPosition, eventArgs.StreamLength);

			// The same progress object is changed and saved again, so the next event is compared
			// against these values.
			progress.TotalBytesTransferred = eventArgs.StreamPosition;
			progress.PercentTransferred = eventArgs.ProgressInPercent;
			progress.EstimatedUploadEnd = eventArgs.EstimatedEndTime;
			repo.AddOrUpdate(progress);
		}
	}
}
