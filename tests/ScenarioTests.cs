/*
 * Drives a whole session through text commands and asserts on the printed lines, each tagged with
 * its machine, such as [host] or [client1]. The session writes into the output list, and Run
 * returns only the lines added by its own commands, so earlier events in a test never match later
 * assertions. xUnit builds a new instance for each test, so each test starts from a fresh session
 * and an empty log. Revival is the shared setup that most tests run first.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Desfibrilator.Tests;

/// <summary>
/// Each job run through the game stand-in (stubs/Game), the plug-in loaded on every machine as the
/// mod loader does, read from what the machines print.
/// </summary>
public class ScenarioTests
{
	// Client 1 speaks 2 s, dies, and the host holds E on the body for 5 s.
	private const string Revival = "join\nland\nbuy 0\nspeak 1 2\nwait 3\ndie 1\nwait 1\naim 0 1\npress 0\nwait 5.2\nrelease 0";
	// An echo comes at most 45 s and a shock at most 40 s after activation.
	private const string UntilEffects = "wait 46";
	private readonly List<string> output = [];
	private readonly Session session;

	public ScenarioTests() => session = new Session(output.Add);

	/// <summary>Runs the lines and returns what the machines printed meanwhile.</summary>
	private List<string> Run(params string[] scripts)
	{
		var start = output.Count;
		// Joining and then re-splitting lets whole scripts and single commands mix in one call,
		// run line by line in order.
		foreach (var line in string.Join("\n", scripts).Split('\n')) session.Execute(line);
		return output.Skip(start).ToList();
	}

	/// <summary>
	/// Matches the text anywhere in a line, so a phrase with no machine tag counts the lines of
	/// every machine.
	/// </summary>
	private static int Count(List<string> lines, string text) => lines.Count(l => l.Contains(text));

	[Fact]
	public void LoadInstallsHookRegistersShopItemAndBindsSettings()
	{
		var lines = Run("buy 0", "set 0 SideEffects CameraStrength 5", "set 0 LastWords AutomaticVoiceCapture false", "set 0 LastWords RecordOwnVoice true");
		// The hook is installed at load, before this Run, so the whole output is searched.
		Assert.Contains("[host] Ciriolator convulsion input hook installed.", output);
		Assert.Contains("[host] shop: player 0 buys Ciriolator for 50 credits", lines);
		// CameraStrength was set to 5 but prints as 1.
		Assert.Contains("[host] setting SideEffects.CameraStrength = 1", lines);
		Assert.Contains("[host] setting LastWords.AutomaticVoiceCapture = False", lines);
		Assert.Contains("error: no setting LastWords.RecordOwnVoice", lines);
	}

	[Fact]
	public void CarriedCiriolatorConnectsThenIsReady()
	{
		// The first of client 1's HUD lines shows it connecting, and the last one, after 0.2 s,
		// shows it ready.
		var hud = Run("join", "buy 1", "wait 0.2").Where(l => l.StartsWith("[client1] HUD:")).ToList();
		Assert.Contains("Ciriolator: conectando con el anfitrión…", hud[0]);
		Assert.Contains("Ciriolator listo", hud[^1]);
	}

	[Fact]
	public void HoldingEOnBodyFiveSecondsRevivesOnEveryMachine()
	{
		var lines = Run(Revival.Replace("speak 1 2\n", ""), "status");
		foreach (var machine in new[] { "host", "client1" })
		{
			Assert.Contains(lines, l => l.StartsWith($"[{machine}] Ciriolator revived client 1 at (5.00, 0.15, 0.00)"));
			Assert.Contains($"[{machine}] sound: DesfibrilatorPrefab plays DesfibrilatorDischarge (0.28 s)", lines);
			Assert.Contains(lines, l => l.StartsWith($"[{machine}] status: player 1 alive controlled"));
			Assert.Contains($"[{machine}] status: body of player 1 deactivated at (5.00, 0.00, 0.00)", lines);
		}
		Assert.Contains("[host] HUD: Ciriolator no disponible: 03:00", lines);
	}

	[Fact]
	public void RefusedChargesReviveNobody()
	{
		Run("join\njoin\nland\nbuy 0\nbuy 1\ndie 2");
		var lines = Run("aim 0 none\npress 0\nwait 1");
		Assert.Equal(0, Count(lines, "charge started"));
		// Aiming at the body with E still held starts a charge, and releasing after 2 s, short of
		// the 5 s needed, withdraws it.
		lines = Run("aim 0 2\nwait 2\nrelease 0\nwait 4");
		Assert.Equal(1, Count(lines, "[host] Ciriolator charge ended: withdrawn."));
		Assert.Equal(0, Count(lines, "revived"));
		// Client 1 presses while the host's tool charges: busy, then the cooldown refuses it.
		lines = Run("press 0\nwait 1\naim 1 2\npress 1\nwait 4.5\nrelease 0");
		Assert.Contains("[client1] HUD: Ciriolator ocupado: reanimación en curso", lines);
		// Client 1's press starts nothing, while the host's 5.5 s hold revives client 2.
		Assert.Equal(1, Count(lines, "[host] Ciriolator charge started"));
		Assert.Equal(1, Count(lines, "[host] Ciriolator revived client 2"));
		// Client 1 still holds E, but the cooldown from that revive refuses the new body.
		lines = Run("die 2\naim 1 2\nwait 6");
		Assert.Contains(lines, l => l.StartsWith("[client1] HUD: Ciriolator no disponible: 02:"));
		Assert.Equal(0, Count(lines, "charge started") + Count(lines, "revived"));
	}

	[Fact]
	public void LastWordsOfTheDeadReachTheHost()
	{
		var lines = Run(Revival);
		// 2 s of speech gives 16000 samples, which is 8000 per second.
		Assert.Contains("[client1] Ciriolator last words frozen: 16000 samples (2.00s).", lines);
		Assert.Contains("[host] Zalvavo last words received: client=1, samples=16000, ticket=1.", lines);
	}

	[Fact]
	public void EchoPlaysLastWordsEverywhereAndMakesNoiseEachSecond()
	{
		// The extra 3 s lets the 2.5 s clip play out after the first echo.
		var lines = Run(Revival.Replace("speak 1 2", "speak 1 2.5"), UntilEffects, "wait 3");
		Assert.Contains("[host] sound: ZalvavoProximityEcho plays ZalvavoLastWords (2.50 s)", lines);
		Assert.Contains("[client1] sound: ZalvavoProximityEcho plays ZalvavoLastWords (2.50 s)", lines);
		// A 2.5 s clip makes noise at its start, 1 s and 2 s later, on the host only, until the next echo.
		var echo = lines.FindIndex(l => l.StartsWith("[host] Zalvavo echo playing"));
		// If no second echo appears, the slice runs to the end of the log.
		var next = lines.FindIndex(echo + 1, l => l.StartsWith("[host] Zalvavo echo playing"));
		Assert.Equal(3, Count(lines[echo..(next < 0 ? lines.Count : next)], "[host] noise: at (5.00, 0.15, 0.00) range 12"));
		Assert.Equal(0, Count(lines, "[client1] noise"));
	}

	[Fact]
	public void ShockTurnsOwnersCameraAndSparksEverywhere()
	{
		// 41 s passes the 40 s limit for the first shock.
		var lines = Run(Revival, "wait 41");
		Assert.Contains("[client1] Zalvavo camera impulse applied to local client 1.", lines);
		foreach (var machine in new[] { "host", "client1" })
		{
			Assert.Contains($"[{machine}] Zalvavo sparks attached to revived body: client=1, anchor=Player1.", lines);
			Assert.Contains($"[{machine}] sound: ZalvavoShock plays DesfibrilatorDischarge (0.28 s)", lines);
		}
		Assert.Equal(0, Count(lines, "[host] Zalvavo camera impulse"));
		// Only client 1's own setting is changed, and its impulse is now skipped.
		lines = Run("set 1 SideEffects CameraStrength 0", "wait 41");
		Assert.Contains("[client1] Zalvavo camera impulse disabled by CameraStrength=0.", lines);
		Assert.Equal(0, Count(lines, "camera impulse applied"));
	}

	[Fact]
	public void TurningCaptureOffRevokesTheClipEverywhere()
	{
		Run(Revival, "wait 1");
		// Capture is turned off after the clip has reached the host, so no echo plays, yet shocks
		// still come.
		var lines = Run("set 1 LastWords AutomaticVoiceCapture false", UntilEffects);
		Assert.Contains("[client1] Zalvavo: captura desactivada; se elimina tu frase.", lines);
		Assert.Equal(0, Count(lines, "ZalvavoLastWords"));
		Assert.Contains(lines, l => l.Contains("Zalvavo shock received: client=1"));
	}

	[Fact]
	public void LateJoinerGetsEffectsAndClipAndLeaverIsDropped()
	{
		// Client 2 joins after the clip was sent and still receives it.
		var lines = Run(Revival, "wait 1\njoin", UntilEffects);
		Assert.Contains("[client2] sound: ZalvavoProximityEcho plays ZalvavoLastWords (2.00 s)", lines);
		lines = Run("leave 1", UntilEffects);
		Assert.Equal(0, Count(lines, "client=1"));
	}

	[Fact]
	public void OrbitDropsEffectsAndClipsEverywhere()
	{
		Assert.Contains(Run(Revival, "wait 1"), l => l.StartsWith("[host] Zalvavo effects activated: client=1"));
		Assert.Equal(0, Count(Run("orbit\nwait 1\nland", UntilEffects), "client=1"));
	}
}
