using System;
using System.IO;
using Evvovik.IO;
using Evvovik.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evvovik.LoggingForwarderService.AzureUploader.Tests
{
	public class PayloadConverterTests
	{
		[Fact]
		public void Serialize_WritesPayloadToOwnFileAndItsNameToPackageJson()
		{
			var folderPath = Directory.CreateTempSubdirectory().FullName;
			var fileSystem = new FileSystem();
			var package = new EncryptedLogPackage { ClientId = "client-a", PackageId = Guid.NewGuid(), Payload = new MemoryStream(new byte[] { 1, 2, 3 }) };
			// The converter's first clock read is StepClock.Start, 2026-12-10 08:00:00 UTC, which
			// gives the payload name asserted below.
			var settings = new JsonSerializerSettings { Converters = { new PayloadConverter(fileSystem, new StepClock(), folderPath) } };

			using (var stream = fileSystem.Open(Path.Combine(folderPath, "package.json"), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
			{
				new JsonUtility().Serialize(stream, package, settings);
			}

			var json = JObject.Parse(File.ReadAllText(Path.Combine(folderPath, "package.json")));
			Assert.Equal("client-a", (string)json["ClientId"]);
			Assert.Equal(package.PackageId, (Guid)json["PackageId"]);
			Assert.Equal("2026-12-10_08-00-00-00000.payload", (string)json["Payload"]);
			// The payload lands beside package.json in folderPath, under the name it records.
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folderPath, (string)json["Payload"])));
			Directory.Delete(folderPath, true);
		}
	}
}
