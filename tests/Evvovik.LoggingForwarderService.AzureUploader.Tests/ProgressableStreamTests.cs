using System.Collections.Generic;
using System.IO;
using Evvovik.IO;
using Xunit;

namespace Evvovik.LoggingForwarderService.AzureUploader.Tests
{
	public class ProgressableStreamTests
	{
		[Fact]
		public void BytesRead_ReportsPositionPercentAndEstimatedEnd()
		{
			var events = new List<StreamProgressEventArgs>();
			var stream = new ProgressableStream(new StepClock(), new MemoryStream(new byte[100]));
			stream.BytesRead += (s, e) => events.Add(e);
			var buffer = new byte[100];

			Assert.Equal(25, stream.Read(buffer, 0, 25));
			Assert.Equal(75, stream.Read(buffer, 0, 100));
			// A read at the end gives 0 bytes yet still raises an event, the third entry below.
			Assert.Equal(0, stream.Read(buffer, 0, 100));

			Assert.Equal(new long[] { 25, 100, 100 }, events.ConvertAll(e => e.StreamPosition));
			Assert.All(events, e => Assert.Equal(100, e.StreamLength));
			// Percent is position over length times 100; with length 100 it equals the position.
			Assert.Equal(new double[] { 25, 100, 100 }, events.ConvertAll(e => e.ProgressInPercent));
			// Reading began at Start: 25 bytes in 10 s make 100 bytes in 40 s; all 100 took 20 s, then 30 s.
			Assert.Equal(StepClock.Start.AddSeconds(40), events[0].EstimatedEndTime);
			Assert.Equal(StepClock.Start.AddSeconds(20), events[1].EstimatedEndTime);
			Assert.Equal(StepClock.Start.AddSeconds(30), events[2].EstimatedEndTime);
		}
	}
}
