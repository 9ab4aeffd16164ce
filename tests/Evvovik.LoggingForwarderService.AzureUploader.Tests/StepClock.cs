using System;

namespace Evvovik.LoggingForwarderService.AzureUploader.Tests
{
	// A time source of the tests' own: every call is ten seconds after the one before.
	public class StepClock : IDateTimeProvider
	{
		public static readonly DateTime Start = new DateTime(2026, 12, 10, 8, 0, 0, DateTimeKind.Utc);

		private DateTime _next = Start;

		public DateTime GetCurrentUtc()
		{
			// The first call gives Start itself, the next Start plus 10 s.
			var now = _next;
			_next = _next.AddSeconds(10);
			return now;
		}
	}
}
