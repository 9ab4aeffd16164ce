using System.IO;
using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using Evvovik.IO;
using Xunit;

namespace Evvovik.LoggingForwarderService.AzureUploader.Tests
{
	public class AzureUploadManagerTests
	{
		[Fact]
		public void OnAppStart_DeletesWhatAnEarlierRunLeft()
		{
			var builder = new ContainerBuilder();
			builder.RegisterModule(new AzureUploaderModule(NullLogger.Instance, "http://localhost/"));
			using (var container = builder.Build())
			{
				var uploadManager = container.Resolve<IUploadManager>();
				var packageDirPath = Path.Combine(container.Resolve<ITempDataDirectory>().DirPath, "AzureUploadManager_packages");
				Directory.CreateDirectory(Path.Combine(packageDirPath, "left"));
				File.WriteAllText(Path.Combine(packageDirPath, "left", "package.json"), "{}");

				uploadManager.OnAppStart();

				Assert.False(Directory.Exists(packageDirPath));
			}
		}
	}
}
