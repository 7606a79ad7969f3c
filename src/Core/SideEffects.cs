using System;

namespace Desfibrilator.Core;

[Flags]
public enum SideEffectEvent { None = 0, Echo = 1, Shock = 2 }

// Echoes and shocks for a revived player, from activation until the next death.
public sealed class SideEffectSchedule
{
	// A draw of 0.4 waits 20 + 0.4 * (45 - 20) = 30 s for the next echo.
	private const double EchoMin = 20, EchoMax = 45;
	// A draw of 0.5 waits 15 + 0.5 * (40 - 15) = 27.5 s for the next shock.
	private const double ShockMin = 15, ShockMax = 40;
	public bool Active { get; private set; }
	public double NextVoice { get; private set; }
	public double NextShock { get; private set; }

	public void Activate(double now, Func<double> random)
	{
		Active = true;
		NextVoice = now + Wait(EchoMin, EchoMax, random);
		NextShock = now + Wait(ShockMin, ShockMax, random);
	}

	public SideEffectEvent Tick(double now, bool alive, bool hasVoice, Func<double> random)
	{
		if (!alive) Active = false;
		if (!Active) return SideEffectEvent.None;
		var events = SideEffectEvent.None;
		// Without a clip the echo is skipped, but its next time is still drawn.
		if (now >= NextVoice) { NextVoice = now + Wait(EchoMin, EchoMax, random); if (hasVoice) events |= SideEffectEvent.Echo; }
		if (now >= NextShock) { NextShock = now + Wait(ShockMin, ShockMax, random); events |= SideEffectEvent.Shock; }
		return events;
	}

	private static double Wait(double min, double max, Func<double> random) => min + (max - min) * random();
}

public readonly struct ShockImpulse
{
	// A draw of 0.5 turns 90 + 0.5 * 90 = 135 degrees, left or right.
	private const float YawMin = 90, YawMax = 180;
	// A draw of 0.25 tilts 2 + 0.25 * 4 = 3 degrees, up or down.
	private const float PitchMin = 2, PitchMax = 6;
	// One shock in three convulses.
	private const double ConvulseChance = 1d / 3;

	public ShockImpulse(float yaw, float pitch, bool convulse, float direction) { Yaw = yaw; Pitch = pitch; Convulse = convulse; DirectionDegrees = direction; }
	public float Yaw { get; }
	public float Pitch { get; }
	public bool Convulse { get; }
	public float DirectionDegrees { get; }

	// NaN fails every comparison and infinity is out of range, so neither passes.
	public bool IsValid => Math.Abs(Yaw) is >= YawMin and <= YawMax && Math.Abs(Pitch) is >= PitchMin and <= PitchMax && DirectionDegrees is >= 0 and <= 360;

	public static ShockImpulse Create(Func<double> random) =>
		new(Signed(YawMin, YawMax, random), Signed(PitchMin, PitchMax, random), random() < ConvulseChance, (float)(random() * 360));

	private static float Signed(float min, float max, Func<double> random) => (random() < 0.5 ? -1 : 1) * (float)(min + (max - min) * random());
}

public sealed class ForcedWalkWindow
{
	// Begun at 10.00 s, the walk lasts until 10.75 s.
	public const double Seconds = 0.75;
	private double until = double.NegativeInfinity;
	private float heading;

	public void Begin(double now, float direction) { until = now + Seconds; heading = direction; }

	public bool TryGet(double now, bool allowed, out float direction)
	{
		var walking = allowed && now < until;
		direction = walking ? heading : 0;
		return walking;
	}

	public void Clear() => until = double.NegativeInfinity;
}
