// The host service's part: joins the uploader in an Autofac container and sends each file named on the command line.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Extensions.Logging;
using Evvovik.LoggingForwarderService.Lifecycle;

namespace Evvovik.LoggingForwarderService.AzureUploader.Example
{
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: dotnet run --project example -- SAS_SERVICE_URL CLIENT_ID FILE...");
				return 2;
			}

			using (var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole()))
			{
				var builder = new ContainerBuilder();
				builder.RegisterModule(new AzureUploaderModule(loggerFactory.CreateLogger("AzureUploader"), args[0]));
				using (var container = builder.Build())
				{
					var lifecycle = container.Resolve<LfsLifecycle>();
					Console.CancelKeyPress += (s, e) =>
					{
						e.Cancel = true;
						lifecycle.Stop();
					};
					container.Resolve<IUploadManager>().OnAppStart();

					var sender = container.Resolve<ILogPackageSender>();
					var repository = container.Resolve<ILoggingForwarderServiceRepository>();
					foreach (var file in args.Skip(2).TakeWhile(f => !lifecycle.CancellationToken.IsCancellationRequested))
					{
						using (var payload = File.OpenRead(file))
						{
							var package = new EncryptedLogPackage { ClientId = args[1], PackageId = Guid.NewGuid(), Payload = payload };
							var result = await sender.SendAsync(package, false, CancellationToken.None);
							var progress = repository.TryGetUploadProgress(package.PackageId);
							Console.WriteLine($"{file}: {(int)result.StatusCode} {result.StatusCode} {result.Exception?.Message}");
							Console.WriteLine($"{file}: progress {progress?.PercentTransferred ?? 0}% of {progress?.TotalBytesToTransfer ?? 0} bytes");
						}
					}
				}
			}
			return 0;
		}
	}
}
