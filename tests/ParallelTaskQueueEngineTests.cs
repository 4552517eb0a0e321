/*
 * Drives ParallelTaskQueueEngine as a producer and consumer. Start runs the generator over the
 * argument list with the tag, and the caller drains results with PopAtQueue until it returns
 * false, with isSetCancel telling whether that end came from a cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class ParallelTaskQueueEngineTests
	{
		[Fact]
		public void ParallelRunGivesEveryItemButTheNullOnesAndCompletes()
		{
			using (ParallelTaskQueueEngine<int, string> engine = new ParallelTaskQueueEngine<int, string>(2, 2, new CancellationTokenSource()))
			{
				// Every multiple of 3 yields null, so 20 of the 30 arguments reach the queue;
				// items arrive in any order and are compared sorted.
				engine.Start((arg, tag) => arg % 3 == 0 ? null : (string)tag + arg, Enumerable.Range(0, 30).ToList(), "#");
				List<string> items = new List<string>();
				string item = null;
				bool isSetCancel = false;
				while (engine.PopAtQueue(ref item, ref isSetCancel))
					items.Add(item);

				Assert.False(isSetCancel);
				Assert.True(engine.IsCompleted());
				Assert.Equal(Enumerable.Range(0, 30).Where(i => i % 3 != 0).Select(i => "#" + i).OrderBy(s => s), items.OrderBy(s => s));
			}
		}

		[Fact]
		public void CancelStopsTheProducersAndTheNextPop()
		{
			using (ParallelTaskQueueEngine<int, string> engine = new ParallelTaskQueueEngine<int, string>(2, 2, new CancellationTokenSource()))
			{
				int made = 0;
				engine.Start((arg, tag) => { Interlocked.Increment(ref made); return arg.ToString(); }, Enumerable.Range(0, 1000).ToList(), null);
				string item = null;
				bool isSetCancel = false;
				// Popping one item first means the cancel comes while the producers are running.
				Assert.True(engine.PopAtQueue(ref item, ref isSetCancel));

				Assert.True(engine.Cancel());

				Assert.False(engine.PopAtQueue(ref item, ref isSetCancel));
				Assert.True(isSetCancel);
				// Fewer than 1000 generator calls shows the producers stopped early.
				Assert.True(made < 1000);
			}
		}

		[Fact]
		public async Task AGeneratorThatThrowsNeitherHangsThePopsNorMakesCancelThrow()
		{
			using (ParallelTaskQueueEngine<int, string> engine = new ParallelTaskQueueEngine<int, string>(2, 2, new CancellationTokenSource()))
			{
				engine.Start((arg, tag) => arg == 5 ? throw new InvalidOperationException() : arg.ToString(), Enumerable.Range(0, 20).ToList(), null);
				List<string> items = new List<string>();
				bool isSetCancel = false;
				// The pops run on their own task, raced against a 10-second delay, so a hang fails
				// the test instead of blocking it.
				Task pops = Task.Run(() =>
				{
					string item = null;
					while (engine.PopAtQueue(ref item, ref isSetCancel))
						items.Add(item);
				});

				Assert.Same(pops, await Task.WhenAny(pops, Task.Delay(10000)));
				Assert.False(isSetCancel);
				// The result for the throwing argument 5 is lost, and the other 19 still arrive.
				Assert.Equal(19, items.Count);
				Assert.True(engine.Cancel());
			}
		}
	}
}
