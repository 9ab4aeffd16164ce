using System;

namespace Evvovik
{
	public class DateTimeProvider : IDateTimeProvider
	{
		public DateTime GetCurrentUtc()
		{
			return DateTime.UtcNow;
		}
	}
}
