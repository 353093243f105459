/*
 * Checks how objects that appear in the world are registered: a creature that drops a tracked item
 * becomes a target only within Range, and a chest high above the ground is filed under its dungeon
 * site instead of the general target list.
 */
using UnityEngine;
using Xunit;

namespace Wispbone.Tests;

public class ObjectLoadTests
{
    [Fact]
    public void ACreatureThatDropsATrackedItemBecomesATargetWithinRange()
    {
        var world = new World();
        world.Start();
        var seeker = world.Create("Seeker", new Vector3(10f, 0f, 0f));

        Assert.Same(seeker.transform, World.Nearest(new Vector3(40f, 0f, 0f)));
        // World sets Range to 40, so the seeker at x 10 is 30 away from x 40 and 50 away from x
        // 60.
        Assert.Null(World.Nearest(new Vector3(60f, 0f, 0f)));
    }

    [Fact]
    public void AChestInsideADungeonIsFiledToItsSite()
    {
        var world = new World();
        world.Start();
        var at = new Vector3(10f, 5000f, 10f);
        var chest = world.Chest(at, "Softtissue");

        Assert.Contains(Sites.InsideTargetsAt(at), t => t.View == chest.GetComponent<ZNetView>());
        Assert.DoesNotContain(SourceRegistry.Targets, t => t.View == chest.GetComponent<ZNetView>());
    }
}
