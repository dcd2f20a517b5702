/*
 * Calls Open repeatedly until cancellation is requested. Each failed attempt publishes its
 * exception message through the change-notifying LogMessage property and waits five seconds before
 * the next try.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using FenneMex.U;

namespace NtripMixer
{
	public class ActiveSerialPort : SerialPortEx
	{
		BufferBlock<byte[]> _PostQueue = new BufferBlock<byte[]>();
		string _LogMessage;

		public async Task Start(CancellationToken cancellationToken)
		{
			while (cancellationToken.IsCancellationRequested == false)
			{
				try
				{
					Open();
				}
				catch (Exception ex)
				{
					LogMessage = ex.Message;
					// Task.Delay throws when the token is cancelled during the wait, so Start ends
					// at once rather than after the pause.
					await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
				}
			}
			// This is reached only after cancellation is set, so it always throws, and the
			// returned task ends as canceled.
			cancellationToken.ThrowIfCancellationRequested();
		}

		public string LogMessage
		{
			get { return _LogMessage; }
			set { SetPropertyAndNotifyIfNeeded(ref _LogMessage, value); }
		}
	}
}
