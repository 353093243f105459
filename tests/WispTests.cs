/*
 * Drives the status effect's ball and ping over simulated frames. One test checks that the ball
 * settles over a target within HoverDistance, leans toward a target beyond it while staying near
 * the follow point, and goes back to the follow point when the plug-in is disabled. The other
 * checks which ping sounds play and that they stop inside PingSilentWithin.
 */
using UnityEngine;
using Xunit;

namespace Wispbone.Tests;

public class WispTests
{
    [Fact]
    public void TheBallHoversOverANearTargetLeansTowardAFarOneAndFollowsWhenOff()
    {
        var world = new World();
        world.Start();
        var item = world.Create("Softtissue", new Vector3(0f, 0f, 0f)).transform.position;
        world.AddPlayer(new Vector3(5f, 0f, 0f));

        World.Run(3f);
        var ball = world.Wisp.m_ballInstance.transform;
        // At 5 m the player is within the hover distance of 8, so the ball sits 2 m above the
        // item, compared to two decimals.
        Assert.Equal(0f, Vector3.Distance(ball.position, item + Vector3.up * 2f), 2);

        world.Player.transform.position = new Vector3(30f, 0f, 0f);
        World.Run(5f);
        var follow = world.Player.transform.position + world.Wisp.m_offset;
        // At 30 m the item is beyond the hover distance, so the ball must be more than 1 m nearer
        // to it than the follow point while staying within 4 m of that point.
        Assert.True(Vector3.Distance(ball.position, item) < Vector3.Distance(follow, item) - 1f);
        Assert.True(Vector3.Distance(ball.position, follow) < 4f);

        Plugin.Enabled.Value = false;
        World.Run(2f);
        Assert.Equal(0f, Vector3.Distance(ball.position, follow), 2);
    }

    [Fact]
    public void ThePingPlaysTheNearSoundsAtThePlayerAndFallsQuietUpClose()
    {
        var world = new World();
        world.Start();
        world.Create("Softtissue", new Vector3(0f, 0f, 0f));
        world.AddPlayer(new Vector3(6f, 0f, 0f));

        string near = World.Capture(() => World.Run(3f));
        Assert.Contains("Sound: sfx_ping_near at (6.0, 0.0, 0.0)", near);
        Assert.DoesNotContain("Sound: vfx_ping_flash", near);
        Assert.DoesNotContain("Sound: sfx_ping_medium", near);

        // At 3 m the player is inside PingSilentWithin of 4, so six seconds pass with no sound
        // logged.
        world.Player.transform.position = new Vector3(3f, 0f, 0f);
        Assert.DoesNotContain("Sound:", World.Capture(() => World.Run(6f)));
    }
}
