using System;

namespace Desfibrilator.Core;

// The newest phrase that had voice, in memory only. A phrase opens on a voiced append and takes
// every append until EndPhrase. Arrays that held voice are zeroed before they are let go.
public sealed class LastWordsBuffer
{
	// 40000 samples is 5 s at 8000 Hz.
	private const int Max = 40000;
	private readonly short[] phrase = new short[Max];
	// length > 0 means a phrase with voice is open.
	private int length;
	private short[] last = [];

	public void Append(short[] samples, int count, bool voiced)
	{
		// Only the newest Max samples of one append can survive: of 50000, the last 40000.
		count = Math.Clamp(count, 0, samples?.Length ?? 0);
		var take = Math.Min(count, Max);
		if (take == 0 || length == 0 && !voiced) return;
		// Over the cap the oldest samples are shifted out in place: 39900 held plus 300 new drops
		// the oldest 200. The freed tail is overwritten by the new samples.
		var drop = Math.Max(0, length + take - Max);
		if (drop > 0) Array.Copy(phrase, drop, phrase, 0, length - drop);
		Array.Copy(samples, count - take, phrase, length - drop, take);
		length += take - drop;
	}

	public void EndPhrase()
	{
		if (length == 0) return;
		Array.Clear(last, 0, last.Length);
		last = phrase.AsSpan(0, length).ToArray();
		Array.Clear(phrase, 0, length);
		length = 0;
	}

	public short[] Snapshot() => length > 0 ? phrase.AsSpan(0, length).ToArray() : (short[])last.Clone();

	public void Clear()
	{
		Array.Clear(phrase, 0, length);
		Array.Clear(last, 0, last.Length);
		last = [];
		length = 0;
	}
}
