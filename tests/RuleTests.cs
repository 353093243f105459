/*
 * Exercises the rules that decide what is wanted: name matching from a comma list, chest rereads
 * tied to inventory changes, pickables that stop counting once picked, pickups that count once
 * their item is set, ignored sources, and destroyed targets. Each test builds and starts a fresh
 * World before creating objects.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wispbone.Tests;

public class RuleTests
{
    [Fact]
    public void NamesMatchByFamilyWildcardAndExactId()
    {
        // Blank entries are dropped and the rest trimmed, leaving a family, a prefix wildcard and
        // an exact ID.
        var matcher = new NameMatcher(" Crypt, ,Dverger*,,Troll2 ");

        Assert.Equal(3, matcher.Entries.Count);
        // A family entry matches its name followed by trailing digits, ignoring case, and as
        // Crypt_4 shows, with an underscore before them.
        Assert.True(matcher.IsMatch("crypt3"));
        Assert.True(matcher.IsMatch("Crypt_4"));
        Assert.True(matcher.IsMatch("DvergerMage"));
        // The wildcard matches only at the start, so a name with Dverger in the middle fails.
        Assert.False(matcher.IsMatch("ADverger"));
        Assert.True(matcher.IsMatch("Troll2"));
        // Troll2 is taken as an exact ID, so it does not stretch to Troll3.
        Assert.False(matcher.IsMatch("Troll3"));
        Assert.Equal("Soft_tissue", NameMatcher.Family("Soft_tissue3"));
        // A name made only of digits keeps them rather than becoming empty.
        Assert.Equal("123", NameMatcher.Family("123"));
        Assert.Empty(new NameMatcher("").Entries);
    }

    [Fact]
    public void AChestIsReadAgainOnlyWhenItsRevisionMoves()
    {
        var world = new World();
        world.Start();
        var chest = world.Chest(new Vector3(10f, 0f, 0f), "Coins");
        var target = SourceRegistry.Targets.Single(t => t.View == chest.GetComponent<ZNetView>());
        // Reset after Start and Chest so only reads caused by IsWanted are counted.
        ChestTarget.Reads = 0;

        Assert.False(target.IsWanted);
        // A second query with no inventory change uses the cached answer, so Reads stays at 1.
        Assert.False(target.IsWanted);
        Assert.Equal(1, ChestTarget.Reads);
        // Adding an item moves the inventory revision, forcing one fresh read that now finds the
        // tracked Softtissue.
        chest.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = world.Prefabs["Softtissue"] });
        Assert.True(target.IsWanted);
        Assert.Equal(2, ChestTarget.Reads);
    }

    [Fact]
    public void APickableIsWantedOnlyWhileItCanBePicked()
    {
        var world = new World();
        world.Start();
        var pickable = world.Create("Pickable_Tissue", new Vector3(10f, 0f, 0f)).GetComponent<Pickable>();

        Assert.Same(pickable.transform, World.Nearest(Vector3.up));
        pickable.m_picked = true;
        // No frames run before this query, so the picked state is checked when the query is made.
        Assert.Null(SourceTracker.GetNearest(Vector3.up));
    }

    [Fact]
    public void APickupIsWantedOnceItsItemIsKnownAndTracked()
    {
        var world = new World();
        world.Start();
        var pickup = world.Create("Pickable_Item", new Vector3(10f, 0f, 0f)).GetComponent<PickableItem>();

        // With no item prefab set, the pickup has no item to match against Tracked and is not a
        // target.
        Assert.Null(World.Nearest(Vector3.up));
        pickup.m_itemPrefab = world.Prefabs["Softtissue"];
        Assert.Same(pickup.transform, World.Nearest(Vector3.up));
    }

    [Fact]
    public void AnIgnoredSourceIsListedAsIgnoredAndNeverATarget()
    {
        var world = new World();
        Plugin.IgnoredSources.Value = "Seeker";
        // Start returns the first frame's log, where the source list marks the creature as
        // ignored.
        Assert.Contains("Seeker (creature) [ignored]", world.Start());
        world.Create("Seeker", new Vector3(10f, 0f, 0f));

        Assert.Null(World.Nearest(Vector3.up));
    }

    [Fact]
    public void ADeadTargetIsDroppedFromTheSearch()
    {
        var world = new World();
        world.Start();
        var item = world.Create("Softtissue", new Vector3(10f, 0f, 0f));
        Assert.Same(item.transform, World.Nearest(Vector3.up));

        // The destroyed object must leave the registry as well as the search results.
        ZNetScene.instance.Destroy(item);
        Assert.Null(SourceTracker.GetNearest(Vector3.up));
        Assert.DoesNotContain(SourceRegistry.Targets, t => t.View == item.GetComponent<ZNetView>());
    }
}
