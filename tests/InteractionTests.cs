/*
 * Checks that a dead player's body counts as recoverable only while no one holds it, its head and
 * parts are all present and its owner does not carry it. Each condition is broken one at a time
 * and restored before the next.
 */
using UnityEngine;
using Xunit;

namespace Desfibrilator.Tests;

/// <summary>
/// Interaction's rules in the default load context, on a machine world of its own.
/// </summary>
public class InteractionTests
{
	[Fact]
	public void OnlyAFreeWholeBodyOfAnEmptyHandedOwnerIsRecoverable()
	{
		Machine.Start("rules", 0, _ => { }, (_, _, _) => { });
		Machine.Command(["join", "1"]);
		Machine.Command(["die", "1"]);
		var owner = StartOfRound.Instance.allPlayerScripts[1];
		var body = owner.deadBody;
		Assert.True(Interaction.IsRecoverable(body));
		body.grabBodyObject.isHeld = true;
		Assert.False(Interaction.IsRecoverable(body));
		body.grabBodyObject.isHeld = false;
		body.detachedHead = true;
		Assert.False(Interaction.IsRecoverable(body));
		body.detachedHead = false;
		owner.ItemSlots[2] = body.grabBodyObject;
		Assert.False(Interaction.IsRecoverable(body));
		owner.ItemSlots[2] = null;
		// An inactive part counts as a missing one.
		body.bodyParts[1].gameObject.SetActive(false);
		Assert.False(Interaction.IsRecoverable(body));
		body.bodyParts[1].gameObject.SetActive(true);
		Assert.True(Interaction.IsRecoverable(body));
	}
}
