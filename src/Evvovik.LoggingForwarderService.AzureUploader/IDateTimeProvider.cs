using System;

namespace Evvovik
{
	public interface IDateTimeProvider
	{
		DateTime GetCurrentUtc();
	}
}
