using GameNetcodeStuff;
using UnityEngine;

namespace Desfibrilator;

/// <summary>
/// A short burst of small bright sparks around a shocked player. It shrinks away and destroys
/// itself.
/// </summary>
public sealed class ShockSparkBurst : MonoBehaviour
{
	// The burst lasts 0.6 s: at 0.3 s it is at half size.
	private const float Lifetime = 0.6f;
	private double born;

	internal static ShockSparkBurst Spawn(PlayerControllerB player)
	{
		if (player == null) return null;
		var root = new GameObject("ZalvavoSparks");
		// Parented to the player, 1.2 m up, so the sparks follow the body at chest height.
		root.transform.SetParent(player.transform, false);
		root.transform.localPosition = Vector3.up * 1.2f;
		// Eight sparks on a 0.3 m ring, alternating 0.1 m above and below it. The third, at 90°,
		// sits at (0.3, -0.1, 0).
		for (var i = 0; i < 8; i++)
		{
			var angle = i * 45 * Mathf.Deg2Rad;
			ItemFactory.Part(root.transform, "Chispa", new(Mathf.Sin(angle) * .3f, i % 2 == 0 ? -.1f : .1f, Mathf.Cos(angle) * .3f), Vector3.one * .03f, i % 2 == 0 ? Color.white : new Color(.55f, .8f, 1));
		}
		var burst = root.AddComponent<ShockSparkBurst>();
		burst.born = Time.realtimeSinceStartupAsDouble;
		Destroy(root, Lifetime);
		return burst;
	}

	private void Update() => transform.localScale = Vector3.one * Mathf.Clamp01(1 - (float)(Time.realtimeSinceStartupAsDouble - born) / Lifetime);
}
