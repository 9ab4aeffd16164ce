using System;
using System.IO;
using Newtonsoft.Json;
using Evvovik.IO;
using Thinktecture;

namespace Evvovik.LoggingForwarderService.AzureUploader
{
	public class PayloadConverter : JsonConverter
	{
		private readonly IFileSystem _fileSystem;
		private readonly IDateTimeProvider _dateTimeProvider;
		private readonly string _folderPath;

		public PayloadConverter(IFileSystem fileSystem, IDateTimeProvider dateTimeProvider, string folderPath)
		{
			if (fileSystem == null)
				throw new ArgumentNullException(nameof(fileSystem));
			if (dateTimeProvider == null)
				throw new ArgumentNullException(nameof(dateTimeProvider));
			if (folderPath == null)
				throw new ArgumentNullException(nameof(folderPath));

			_fileSystem = fileSystem;
			_dateTimeProvider = dateTimeProvider;
			_folderPath = folderPath;
		}

		public override bool CanRead => false;

		public override bool CanConvert(Type objectType)
		{
			return typeof(Stream).IsAssignableFrom(objectType);
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			var fileName = $"{_dateTimeProvider.GetCurrentUtc().ToString("yyyy-MM-dd_HH-mm-ss-fffff")}.payload";
			using (var fileStream = _fileSystem.Open(Path.Combine(_folderPath, fileName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				((Stream)value).CopyTo(fileStream.ToImplementation<Stream>());
			}
			writer.WriteValue(fileName);
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
