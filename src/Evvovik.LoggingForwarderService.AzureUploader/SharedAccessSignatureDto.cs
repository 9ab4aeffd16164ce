/*
 * Signature data for one client: blob and queue URIs with tokens, plus an IP address.
 */
namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class SharedAccessSignatureDto
	{
		/// <summary>
		/// Compared by reference to mark an unknown client id; its empty fields make it invalid.
		/// </summary>
		public static readonly SharedAccessSignatureDto UnknownClientId = new SharedAccessSignatureDto();

		public string IpAddress { get; set; }

		public string QueueUri { get; set; }

		public string BlobUri { get; set; }

		public bool IsValid
		{
			get
			{
			    return !string.IsNullOrEmpty(QueueUri) && !string.IsNullOrEmpty(BlobUri) && !string.IsNullOrEmpty(IpAddress);
			}
		}
	}
}
