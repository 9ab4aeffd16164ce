using Newtonsoft.Json;
using Thinktecture.IO;

namespace Evvovik.Json
{
	public interface IJsonUtility
	{
		void Serialize(IFileStream stream, object value, JsonSerializerSettings settings);
	}
}
