/*
 * Exercises the core rules directly, with no machine or Unity objects: plain numbers and arrays go
 * in, and randomness comes in as a function so each draw is fixed. Each test walks one object
 * through accepted and refused calls, so every boundary sits next to a passing case.
 */
using System;
using System.Linq;
using Desfibrilator.Core;
using Xunit;

namespace Desfibrilator.Tests;

public class CoreTests
{
	[Fact]
	public void PermitAllowsOneUploadFromItsOwnerOnly()
	{
		// Client 7, epoch 2, ticket 5, expiring at 10 s; 100 samples are 200 bytes.
		var permit = new VoiceUploadPermit(7, 2, 5, 10);
		Assert.True(permit.Allows(7, 2, 5, 100, 200, 10));
		Assert.False(permit.Allows(8, 2, 5, 100, 200, 0));
		Assert.False(permit.Allows(7, 3, 5, 100, 200, 0));
		Assert.False(permit.Allows(7, 2, 6, 100, 200, 0));
		Assert.False(permit.Allows(7, 2, 5, 100, 201, 0));
		Assert.False(permit.Allows(7, 2, 5, 100, -1, 0));
		// One sample over the 40000 accepted below is refused.
		Assert.False(permit.Allows(7, 2, 5, 40001, 80002, 0));
		// Expiry is inclusive: 10 s passed above, but 10.1 s does not.
		Assert.False(permit.Allows(7, 2, 5, 100, 200, 10.1));
		Assert.True(permit.TryConsume(7, 2, 5, 40000, 80000, 0));
		Assert.False(permit.TryConsume(7, 2, 5, 40000, 80000, 0));
		var cancelled = new VoiceUploadPermit(7, 2, 5, 10);
		cancelled.Cancel();
		Assert.False(cancelled.Allows(7, 2, 5, 0, 0, 0));
	}

	[Fact]
	public void TransferTakesChunksInOrderWithinTotal()
	{
		var buffer = new VoiceTransferBuffer(5);
		// Chunks must come in order, so offset 2 is refused while nothing has arrived yet.
		Assert.False(buffer.Append(2, [1, 2]));
		Assert.True(buffer.Append(0, [1, 2]));
		// 2 + 4 = 6 samples would pass the total of 5.
		Assert.False(buffer.Append(2, [3, 4, 5, 6]));
		Assert.False(buffer.Complete);
		Assert.True(buffer.Append(2, [3, 4, 5]));
		Assert.True(buffer.Complete);
		Assert.Equal(new short[] { 1, 2, 3, 4, 5 }, buffer.Snapshot());
	}

	[Fact]
	public void LastWordsKeepNewestVoicedPhrase()
	{
		var buffer = new LastWordsBuffer();
		// The unvoiced audio ahead of the first voiced chunk is dropped, and the later phrase
		// holding only the unvoiced [7] leaves the kept phrase in place.
		buffer.Append([9, 9], 2, false);
		buffer.Append([1, 2], 2, true);
		buffer.Append([3], 1, false);
		buffer.EndPhrase();
		buffer.Append([7], 1, false);
		buffer.EndPhrase();
		Assert.Equal(new short[] { 1, 2, 3 }, buffer.Snapshot());
		// 50000 samples valued i / 2: the newest 40000 start at i = 10000, valued 5000.
		var ramp = Enumerable.Range(0, 50000).Select(i => (short)(i / 2)).ToArray();
		// Only the first 30000 samples of the array go in and the rest follow unvoiced, so the
		// phrase holds 50000 and is cut to its newest 40000.
		buffer.Append(ramp, 30000, true);
		buffer.Append(ramp[30000..], 20000, false);
		buffer.EndPhrase();
		var kept = buffer.Snapshot();
		Assert.Equal(40000, kept.Length);
		Assert.Equal(5000, kept[0]);
		// The last sample is i = 49999, and 49999 / 2 = 24999 in integer division.
		Assert.Equal(24999, kept[^1]);
		buffer.Clear();
		Assert.Empty(buffer.Snapshot());
	}

	[Fact]
	public void ScheduleSkipsEchoWithoutClipAndEndsAtDeath()
	{
		// A draw of 0.5 puts every wait well under 100 s.
		Func<double> half = () => 0.5;
		var schedule = new SideEffectSchedule();
		Assert.Equal(SideEffectEvent.None, schedule.Tick(100, true, true, half));
		schedule.Activate(0, half);
		// With no clip, the echo that is due is skipped and only the shock fires.
		Assert.Equal(SideEffectEvent.Shock, schedule.Tick(100, true, false, half));
		Assert.Equal(SideEffectEvent.Echo | SideEffectEvent.Shock, schedule.Tick(200, true, true, half));
		Assert.Equal(SideEffectEvent.None, schedule.Tick(300, false, true, half));
		Assert.False(schedule.Active);
		Assert.Equal(SideEffectEvent.None, schedule.Tick(400, true, true, half));
	}

	[Fact]
	public void ShockImpulseValidity()
	{
		var random = new Random(1);
		for (var i = 0; i < 10000; i++) Assert.True(ShockImpulse.Create(random.NextDouble).IsValid);
		Assert.True(ShockImpulse.Create(() => 0).IsValid && ShockImpulse.Create(() => 1).IsValid);
		Assert.False(new ShockImpulse(60, 3, false, 10).IsValid);
		Assert.False(new ShockImpulse(120, 7, false, 10).IsValid);
		Assert.False(new ShockImpulse(120, 3, false, 400).IsValid);
		Assert.False(new ShockImpulse(float.NaN, 3, false, 10).IsValid);
		Assert.False(new ShockImpulse(120, 3, false, float.PositiveInfinity).IsValid);
	}
}
