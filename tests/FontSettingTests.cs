/*
 * Exercises FontSetting, whose Begin and End swap a font in and out of screen->selected, and
 * LockHolder, whose acquire variants run against a monitor that a second thread owns. The font
 * tests check that pointer before and after each call.
 */
using System;
using System.Threading;
using melvimex;
using Xunit;

public class FontSettingTests
{
	[Fact]
	public unsafe void BeginSelectsTheFontAndEndPutsBackTheOneItReplaced()
	{
		using (FontSetting font = new FontSetting())
		{
			DeviceContext* screen = Module1.fh(0);
			IntPtr before = screen->selected;
			// End before any Begin reports false, since there is nothing to restore.
			Assert.False(font.End());

			font.Set("DejaVu Sans", 12);
			Assert.True(font.Begin());
			Assert.NotEqual(before, screen->selected);
			Assert.True(font.IsValid());
			Assert.True(font.End());
			Assert.Equal(before, screen->selected);
			Assert.False(font.IsValid());
			// A second End also answers false, because the saved selection is put back only once.
			Assert.False(font.End());
		}
	}

	[Fact]
	public unsafe void AssignmentCarriesTheSizeButNotTheSelection()
	{
		using (FontSetting small = new FontSetting())
		using (FontSetting large = new FontSetting())
		{
			DeviceContext* screen = Module1.fh(0);
			IntPtr before = screen->selected;
			small.Set("DejaVu Sans", 10);
			large.Set("DejaVu Sans", 30);
			large.Begin();
			// The assignment copies size 30 and makes the two equal, but small never began, so its
			// End answers false and only large's End restores the pointer.
			small.op_Assign(large);
			Assert.Equal(30, small.GetSize());
			Assert.True(small.op_Equality(large));
			Assert.False(small.End());
			Assert.True(large.End());
			Assert.Equal(before, screen->selected);
		}
	}
}

public class LockHolderTests
{
	[Fact]
	public void TimeoutVariantsFailAgainstAMonitorThatAnotherThreadHolds()
	{
		object monitor = new object();
		LockHolder holder = new LockHolder(monitor);
		Assert.Equal("", holder.StatusText());
		holder.Release();
		// StatusText gives an empty string while held and null after Release.
		Assert.Null(holder.StatusText());

		using (ManualResetEvent held = new ManualResetEvent(false))
		using (ManualResetEvent release = new ManualResetEvent(false))
		{
			Thread owner = new Thread(() => { lock (monitor) { held.Set(); release.WaitOne(); } });
			owner.Start();
			// Waiting on held makes sure the other thread owns the monitor before any 20 ms
			// attempt, so each attempt must time out: the Try forms return false and the others
			// throw.
			held.WaitOne();

			Assert.False(holder.TryAcquireWithTimeoutMs(20));
			Assert.False(holder.TryAcquireWithTimeout(TimeSpan.FromMilliseconds(20)));
			Assert.Throws<ApplicationException>(() => holder.AcquireWithTimeoutMs(20));
			Assert.Throws<ApplicationException>(() => holder.AcquireWithTimeout(TimeSpan.FromMilliseconds(20)));
			Assert.False(holder.IsHeld());

			release.Set();
			owner.Join();
			Assert.True(holder.TryAcquireWithTimeoutMs(1000));
			holder.Dispose();
			Assert.False(holder.IsHeld());
		}
	}
}
