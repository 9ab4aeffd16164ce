using System;
using System.IO;
using Autofac;
using Microsoft.Extensions.Logging;
using Evvovik.IO;
using Evvovik.Json;
using Evvovik.LoggingForwarderService.Lifecycle;
using Evvovik.Net.Http;
using Thinktecture.IO;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class AzureUploaderModule : Module
	{
		private readonly ILogger _logger;
		private readonly string _serviceBaseUri;

		public AzureUploaderModule(ILogger logger, string serviceBaseUri)
		{
			if (logger == null)
				throw new ArgumentNullException(nameof(logger));
			if (serviceBaseUri == null)
				throw new ArgumentNullException(nameof(serviceBaseUri));

			_logger = logger;
			_serviceBaseUri = serviceBaseUri;
		}

		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterInstance(_logger).As<ILogger>();
			builder.RegisterType<SharedAccessSignatureManager>().WithParameter("serviceBaseUri", _serviceBaseUri).SingleInstance();
			builder.RegisterType<AzureBlobUploader>().SingleInstance();
			builder.RegisterType<AzureQueueUploader>().SingleInstance();
			builder.RegisterType<AzureUploadManager>().As<IUploadManager>().SingleInstance();
			builder.RegisterType<AzureLogPackageSender>().As<ILogPackageSender>().SingleInstance();
			builder.RegisterType<LoggingForwarderServiceRepository>().As<ILoggingForwarderServiceRepository>().SingleInstance();
			builder.RegisterType<LfsLifecycle>().AsSelf().As<ILfsLifecycle>().SingleInstance();
			builder.RegisterType<DateTimeProvider>().As<IDateTimeProvider>();
			builder.RegisterType<FileSystem>().As<IFileSystem>();
			builder.RegisterType<ZipUtility>().As<IZipUtility>();
			builder.RegisterType<DirectoryAdapter>().As<IDirectory>();
			builder.RegisterType<JsonUtility>().As<IJsonUtility>();
			builder.RegisterType<HttpClientFactory>().As<IHttpClientFactory>();
			builder.RegisterInstance(new TempDataDirectory(Path.Combine(Path.GetTempPath(), "Evvovik.LoggingForwarderService"))).As<ITempDataDirectory>();
		}
	}
}
