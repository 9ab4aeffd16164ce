using System;

namespace Evvovik.IO
{
	public class StreamProgressEventArgs : EventArgs
	{
		public long StreamPosition { get; }
		public long StreamLength { get; }
		public double ProgressInPercent { get; }
		public DateTime? EstimatedEndTime { get; }

		public StreamProgressEventArgs(long streamPosition, long streamLength, double progressInPercent, DateTime? estimatedEndTime)
		{
			StreamPosition = streamPosition;
			StreamLength = streamLength;
			ProgressInPercent = progressInPercent;
			EstimatedEndTime = estimatedEndTime;
		}
	}
}
