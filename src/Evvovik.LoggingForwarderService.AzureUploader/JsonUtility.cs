using System.IO;
using Newtonsoft.Json;
using Thinktecture;
using Thinktecture.IO;

namespace Evvovik.Json
{
	public class JsonUtility : IJsonUtility
	{
		public void Serialize(IFileStream stream, object value, JsonSerializerSettings settings)
		{
			var writer = new StreamWriter(stream.ToImplementation<Stream>());
			JsonSerializer.Create(settings).Serialize(writer, value);
			writer.Flush();
		}
	}
}
