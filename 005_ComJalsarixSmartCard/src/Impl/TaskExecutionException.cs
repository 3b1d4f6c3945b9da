/*
 * Wraps another exception as its inner exception under a fixed message.
 */
using System;

namespace Com.Jalsarix.SmartCard.Impl
{
	internal class TaskExecutionException : Exception
	{
		public TaskExecutionException(Exception innerException)
			: base("TaskExecutionException", innerException)
		{
		}
	}
}
