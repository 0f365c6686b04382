/*
 * Checks three helpers: ListDataWrapper keeps one row per key and clamps scrolling, WODListWrapper
 * keeps one row per object Id with the newest data, and ThreadSafeQueue after Shutdown hands out
 * what it holds, then throws and wakes blocked takers.
 */
using System;
using System.Threading;
using Decal.Adapter.Wrappers;
using Xunit;

namespace EvviBex.Tests {
	public class HelperTests {
		[Fact]
		public void ListDataWrapperKeepsOneRowAKeyAndClampsJumps() {
			ListWrapper list = new ListWrapper();
			ListDataWrapper<string, string> rows = new ListDataWrapper<string, string>(list);
			int index;
			Assert.True(rows.AddRow("a", "first", out index));
			Assert.True(rows.AddRow("b", "second", out index));
			// A repeated key returns false, reports the existing row 0 through index and replaces
			// that row's data instead of adding one.
			Assert.False(rows.AddRow("a", "again", out index));
			Assert.Equal(0, index);
			Assert.Equal(2, list.RowCount);
			Assert.Equal("again", rows.getRowData(0));
			// Reads past the last row return null rather than throwing.
			Assert.Null(rows.getRowData(5));
			Assert.Null(rows.getRowKey(5));
			Assert.Throws<Exception>(() => rows.AddRow(null, "x", out index));
			// The jump is clamped to the row count, 2.
			rows.JumpToPosition(50);
			Assert.Equal(2, list.ScrollPosition);
			// Clear returns how many rows it removed.
			Assert.Equal(2, rows.Clear());
			Assert.Equal(0, list.RowCount);
		}

		[Fact]
		public void WodListWrapperAddsAnIdOnceAndKeepsTheNewestData() {
			ListWrapper list = new ListWrapper();
			WODListWrapper rows = new WODListWrapper(list);
			Assert.Equal(0, rows.addRow(new WorldObjectData { Id = 7, LastId = 5, Name = "old" }));
			// A listed Id gives -1; data with a lower LastId (3 against 5) is dropped, while a
			// higher one (9) replaces the row below.
			Assert.Equal(-1, rows.addRow(new WorldObjectData { Id = 7, LastId = 3, Name = "older" }));
			Assert.Equal("old", rows.getRowData(0).Name);
			Assert.Equal(-1, rows.addRow(new WorldObjectData { Id = 7, LastId = 9, Name = "new" }));
			Assert.Equal("new", rows.getRowData(0).Name);
			Assert.Equal(7, rows.getRowGuid(0));
			// A missing row reads as guid 0.
			Assert.Equal(0, rows.getRowGuid(1));
			Assert.Null(rows.getRowData(1));
			// A negative jump is clamped to 0.
			rows.jump(-3);
			Assert.Equal(0, list.ScrollPosition);
		}

		[Fact]
		public void AShutQueueHandsOutWhatItHoldsThenThrows() {
			ThreadSafeQueue<int> q = new ThreadSafeQueue<int>(new[] { 1, 2 });
			int item = 0;
			// Shutdown still lets held items be taken; only once the queue is empty do both take
			// calls throw, and Enqueue throws straight away.
			q.Shutdown();
			Assert.Equal(1, q.Dequeue());
			Assert.True(q.TryDequeue(ref item));
			Assert.Equal(2, item);
			Assert.Throws<Exception>(() => q.Dequeue());
			Assert.Throws<Exception>(() => q.TryDequeue(ref item));
			Assert.Throws<Exception>(() => q.Enqueue(3));

			ThreadSafeQueue<int> waiting = new ThreadSafeQueue<int>();
			Assert.False(waiting.TryDequeue(ref item));
			Exception[] thrown = new Exception[2];
			Thread[] t = new Thread[2];
			for (int i = 0; i < 2; i++) {
				int n = i;
				// Each thread writes its exception into its own slot; n is copied so the lambda
				// does not share the loop variable.
				t[n] = new Thread(() => { try { waiting.Dequeue(); } catch (Exception e) { thrown[n] = e; } }) { IsBackground = true };
				t[n].Start();
			}
			// The pause lets both threads block in Dequeue before Shutdown, which must wake each
			// of them with "Queue shutdown".
			Thread.Sleep(100);
			waiting.Shutdown();
			// The join timeouts keep the test from hanging if a thread stays blocked.
			Assert.True(t[0].Join(5000) && t[1].Join(5000));
			Assert.Equal("Queue shutdown", thrown[0].Message);
			Assert.Equal("Queue shutdown", thrown[1].Message);
		}
	}
}
