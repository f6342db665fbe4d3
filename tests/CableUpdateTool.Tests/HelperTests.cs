/*
 * Unit tests for the small helpers: one-shot ZalmetroTimer callbacks and StopWatching, reading a
 * word with GetWord, Support.ArgsString, and the Checksum byte split.
 */
using System;
using System.Threading;
using AlroVo;
using CableUpdateToolComm;
using Xunit;

// The timer calls back on a thread-pool thread, which tests blocking the pool in parallel would delay.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CableUpdateTool.Tests
{
	public class HelperTests
	{
		/// <summary>
		/// Calls uses Interlocked because the timer writes it on a pool thread while the test
		/// thread reads it.
		/// </summary>
		private class TimerUser : IZalmetroTimerUser
		{
			public int Calls = 0;
			public int LastArg = -1;

			public TimerUser(string logId)
			{
				this.LogId = logId;
			}

			public string LogId { get; }

			public void ZalmetroTimerElapsed(int callbackArg)
			{
				this.LastArg = callbackArg;
				Interlocked.Increment(ref this.Calls);
			}
		}

		[Fact]
		public void ZalmetroTimerCallsBackOnceUnlessStopped()
		{
			TimerUser watched = new TimerUser("watched");
			TimerUser stopped = new TimerUser("stopped");

			// watched fires after 100 ms with argument 7. stopped is removed before its 150 ms
			// elapse, so at 50 ms no call has happened yet.
			ZalmetroTimer.Watch(watched, 100, 7);
			ZalmetroTimer.Watch(stopped, 150);
			Assert.True(ZalmetroTimer.StopWatching(stopped));
			Thread.Sleep(50);
			Assert.Equal(0, watched.Calls);

			// At about 550 ms, watched has been called exactly once, which shows the timer is
			// one-shot.
			Thread.Sleep(500);
			Assert.Equal(1, watched.Calls);
			Assert.Equal(7, watched.LastArg);
			Assert.Equal(0, stopped.Calls);

			Assert.False(ZalmetroTimer.StopWatching(new TimerUser("never watched")));
			Assert.Throws<ArgumentException>(() => ZalmetroTimer.Watch(new TimerUser("too short"), 9));
		}

		[Fact]
		public void GetWordArgsStringAndChecksum()
		{
			// The word is little-endian at the offset: 0x34 is the low byte and 0x12 the high
			// byte, giving 0x1234. The 0xff before the offset is skipped.
			Assert.Equal(0x1234, new ZalmetroUtilities().GetWord(new byte[] { 0xff, 0x34, 0x12 }, 1));

			// Every argument is followed by a space, so the result ends in one.
			Assert.Equal("-a b ", Support.ArgsString(new string[] { "-a", "b" }));
			Assert.Equal("", Support.ArgsString(new string[0]));

			// 0xff + 0xff + 0x03 = 0x201, whose lowest byte is 0x01 and second lowest byte is
			// 0x02.
			Checksum sum = new Checksum(new byte[] { 0xff, 0xff, 0x03 });
			Assert.Equal(0x201UL, sum.CheckSum);
			Assert.Equal(0x01, sum.LowestByte);
			Assert.Equal(0x02, sum.SecondLowestByte);
		}
	}
}
