using System;

namespace Desfibrilator.Core;

public sealed class VoiceTransferBuffer
{
	private readonly short[] samples;
	private int received;

	public VoiceTransferBuffer(int total) => samples = new short[Math.Max(0, total)];
	public int Count => samples.Length;
	public bool Complete => received == samples.Length;

	// With 384 of 1000 samples received, only offset 384 is taken, with at most 616 samples.
	public bool Append(int offset, short[] chunk)
	{
		if (chunk == null || offset != received || chunk.Length > samples.Length - received) return false;
		chunk.CopyTo(samples, offset);
		received += chunk.Length;
		return true;
	}

	public short[] Snapshot() => (short[])samples.Clone();
	public void Clear() { Array.Clear(samples, 0, samples.Length); received = 0; }
}

// One upload per death, from the permit's client, epoch and ticket, until it expires.
public sealed class VoiceUploadPermit
{
	// 40000 samples is 5 s at 8000 Hz, sent as 80000 bytes.
	private const int MaxSamples = 40000;
	private readonly ulong client;
	private readonly uint epoch;
	private readonly double expires;
	private bool closed;

	public VoiceUploadPermit(ulong client, uint epoch, uint ticket, double expires) { this.client = client; this.epoch = epoch; Ticket = ticket; this.expires = expires; }
	public uint Ticket { get; }
	public bool Pending(double now) => !closed && now <= expires;

	// The range is checked before total * 2, so it cannot overflow; bytes -1 never matches.
	public bool Allows(ulong sender, uint epoch, uint ticket, int total, int bytes, double now) =>
		Pending(now) && sender == client && epoch == this.epoch && ticket == Ticket && total is >= 0 and <= MaxSamples && bytes == total * 2;

	public bool TryConsume(ulong sender, uint epoch, uint ticket, int total, int bytes, double now) =>
		Allows(sender, epoch, ticket, total, bytes, now) && (closed = true);

	public void Cancel() => closed = true;
}
