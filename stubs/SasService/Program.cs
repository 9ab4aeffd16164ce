// Stand-in for the SAS service (the "analytics api"): GET /?clientId=ID answers, for the client ids on its command line,
// the caller's address and shared access signatures of the client's blob container and queue in Azurite's development
// account, or 404 for another id. It listens on the URL in SAS_SERVICE_URL (default http://127.0.0.1:5080/).
using System;
using System.Linq;
using System.Net;
using System.Text.Json;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;

namespace Evvovik.LoggingForwarderService.SasService
{
	public static class Program
	{
		private const string DevelopmentAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

		public static void Main(string[] clientIds)
		{
			var account = new CloudStorageAccount(new StorageCredentials("devstoreaccount1", DevelopmentAccountKey),
				new Uri("http://127.0.0.1/devstoreaccount1"), new Uri("http://127.0.0.1:10001/devstoreaccount1"), null, null);
			var listener = new HttpListener();
			listener.Prefixes.Add(Environment.GetEnvironmentVariable("SAS_SERVICE_URL") ?? "http://127.0.0.1:5080/");
			listener.Start();
			while (true)
			{
				var context = listener.GetContext();
				var clientId = context.Request.QueryString["clientId"];
				try
				{
					if (clientIds.Contains(clientId))
					{
						var expiry = DateTimeOffset.UtcNow.AddHours(1);
						var container = account.CreateCloudBlobClient().GetContainerReference(clientId);
						container.CreateIfNotExistsAsync().Wait();
						var queue = account.CreateCloudQueueClient().GetQueueReference(clientId);
						queue.CreateIfNotExistsAsync().Wait();
						JsonSerializer.Serialize(context.Response.OutputStream, new
						{
							IpAddress = context.Request.RemoteEndPoint.Address.ToString(),
							BlobUri = container.Uri + container.GetSharedAccessSignature(new SharedAccessBlobPolicy
							{
								Permissions = SharedAccessBlobPermissions.Create | SharedAccessBlobPermissions.Write,
								SharedAccessExpiryTime = expiry
							}),
							QueueUri = queue.Uri + queue.GetSharedAccessSignature(new SharedAccessQueuePolicy
							{
								Permissions = SharedAccessQueuePermissions.Add,
								SharedAccessExpiryTime = expiry
							})
						});
					}
					else
					{
						context.Response.StatusCode = 404;
					}
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}
	}
}
