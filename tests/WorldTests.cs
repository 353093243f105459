/*
 * Checks what the plug-in reports and tracks at world level. This covers the start-up log of chest
 * types, location IDs and sources, the notice for a location with no portal, when a dungeon
 * becomes a target through its entrance, how searches are confined inside a dungeon, the delayed
 * rebuild after settings edits, and the dungeon and timings reports. Count tallies literal
 * occurrences so a message can be required exactly once.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Wispbone.Tests;

public class WorldTests
{
    /// <summary>
    /// Escaping makes parentheses and dots in a message match themselves.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void TheWorldStartLogsChestTypesLocationsAndSources()
    {
        var world = new World();
        // An unknown name and a bare wildcard are included to produce their two warnings.
        Plugin.Tracked.Value = "Softtissue, Nothing_here, *";
        string log = world.Start();

        Assert.Contains("world chests: TreasureChest. On a build menu: piece_chest_wood. Tombstones: "
            + "Player_tombstone. Crates for destroyed things' contents: CargoCrate.", log);
        // Crypt2 and Crypt3 fold into the Crypt family, and Crypt3 is listed even though it has no
        // prefab.
        Assert.Contains("Location IDs (3): Crypt (Crypt2, Crypt3), StoneHenge (StoneHenge1)", log);
        Assert.Matches("Sources of Softtissue: .*Seeker \\(creature\\)", log);
        Assert.Matches("Sources of Softtissue: .*Pot \\(breakable\\)", log);
        // Rock counts as a source because it becomes Rock_frac, whose drops include Softtissue.
        Assert.Matches("Sources of Softtissue: .*Rock \\(breakable, becomes Rock_frac\\)", log);
        Assert.Contains("[Warning:Wispbone] No item, object or location called 'Nothing_here'", log);
        Assert.Contains("[Warning:Wispbone] Skipping '*' in Tracked", log);
    }

    [Fact]
    public void ALocationWithNoInteriorIsAnnouncedOnceAndATargetAtItsCenter()
    {
        var world = new World();
        Plugin.Tracked.Value = "StoneHenge";
        world.Start();
        GameObject henge = null;
        string log = World.Capture(() =>
        {
            henge = world.Spawn("StoneHenge1", new Vector3(20f, 0f, 20f));
            // The second rebuild must not repeat the notice, which the count of one checks.
            SourceTable.Rebuild();
        });

        Assert.Equal(1, Count(log, "Tracked location StoneHenge1 at (20, 20) has no portal, so the wisp goes to its center."));
        // From the origin the nearest target is the location's own position, because it has no
        // entrance to aim at.
        Assert.Equal(henge.transform.position, World.Nearest(new Vector3(0f, 0f, 0f)).position);
    }

    /// <summary>
    /// The rows give Tracked, FindDungeons, ignored names, and whether the entrance is a target: a
    /// tracked item inside, FindDungeons on, or tracking the Crypt family makes it one; ignoring
    /// the family or the exact ID Crypt2 stops it.
    /// </summary>
    [Theory]
    [InlineData("Softtissue", false, "", true)]
    [InlineData("", true, "", true)]
    [InlineData("Crypt", false, "", true)]
    [InlineData("Softtissue", false, "Crypt", false)]
    [InlineData("Crypt", false, "Crypt2", false)]
    public void ADungeonIsATargetByItsPortal(string tracked, bool findDungeons, string ignored, bool target)
    {
        var world = new World();
        Plugin.Tracked.Value = tracked;
        Plugin.FindDungeons.Value = findDungeons;
        Plugin.IgnoredSources.Value = ignored;
        world.Start();
        var crypt = world.Spawn("Crypt2", new Vector3(20f, 0f, 20f));
        // This chest has the crypt's x and z above y 3000, so it is filed inside the crypt with
        // the tracked item.
        world.Chest(new Vector3(20f, 5000f, 20f), "Softtissue");

        // The expected answer is the entrance teleport, not the chest inside.
        Assert.Equal(target ? World.Entrance(crypt) : null, World.Nearest(new Vector3(0f, 0f, 20f)));
    }

    [Fact]
    public void InsideADungeonOnlyItsOwnTargetsAreSearched()
    {
        var world = new World();
        world.Start();
        var own = world.Chest(new Vector3(30f, 5000f, 10f), "Softtissue");
        world.Chest(new Vector3(70f, 5000f, 10f), "Softtissue");

        // The chest at x 70 is nearer the query point at x 60, yet the one at x 30 is returned, so
        // the search is confined to that chest's dungeon.
        Assert.Same(own.transform, World.Nearest(new Vector3(60f, 5000f, 10f)));
    }

    [Fact]
    public void ASettingsChangeRebuildsTheTableOnceEditsHaveSettled()
    {
        var world = new World();
        world.Start();
        world.Create("Seeker", new Vector3(10f, 0f, 0f));
        string log = World.Capture(() =>
        {
            Plugin.Tracked.Value = "Coins";
            // Each edit comes less than a second after the last, so the rebuild keeps waiting:
            // after 1.9 s there is still no Tracking line and Seeker is still a source.
            World.Run(0.5f);
            Plugin.FindDungeons.Value = true;
            World.Run(0.5f);
            Plugin.IgnoredSources.Value = "Pot";
            World.Run(0.9f);
        });
        Assert.DoesNotContain("Tracking ", log);
        Assert.True(SourceTable.IsSource("Seeker".GetStableHashCode()));

        // Two quiet seconds let a single rebuild run with only Coins tracked, so Seeker, which
        // drops Softtissue, is no longer a source.
        log = World.Capture(() => World.Run(2f));
        Assert.Equal(1, Count(log, "Tracking 1 items"));
        Assert.False(SourceTable.IsSource("Seeker".GetStableHashCode()));
    }

    [Fact]
    public void TheDungeonReportComesOnceAfterFiveQuietSeconds()
    {
        var world = new World();
        Plugin.LogDungeons.Value = true;
        world.Start();
        world.Spawn("Crypt2", new Vector3(20f, 0f, 20f));
        world.Chest(new Vector3(20f, 5000f, 20f), "Softtissue", "Coins", "Coins");
        world.Create("Pickable_Item", new Vector3(22f, 5000f, 20f)).GetComponent<PickableItem>().m_itemPrefab =
            world.Prefabs["Softtissue"];
        world.Create("Pickable_Tissue", new Vector3(24f, 5000f, 20f));

        // Four seconds is less than the five quiet seconds the report waits for.
        Assert.DoesNotContain("Dungeon Crypt2", World.Capture(() => World.Run(4f)));
        string log = World.Capture(() => World.Run(8f));
        // The 6 m comes from the entrance sitting 6 m along x from the crypt's origin.
        Assert.Equal(1, Count(log, "Dungeon Crypt2 at (20, 20): portal found 6 m from its center; "
            + "a target (tracked items inside)."));
        // Coins x2 counts both Coins items in the one chest.
        Assert.Contains("Loaded inside: chests TreasureChest x1 (world chest): 1 holding Coins x2, Softtissue; "
            + "pickups Pickable_Item x1: Softtissue; pickables Pickable_Tissue x1 (one-time, 0 picked): Softtissue.", log);
    }

    [Fact]
    public void TheTimingsReportComesAfterThirtySecondsWithALinePerPart()
    {
        var world = new World();
        world.Start();
        world.Create("Seeker", new Vector3(10f, 0f, 0f));
        world.AddPlayer(new Vector3(0f, 0f, 0f));
        Plugin.LogTimings.Value = true;

        // No report appears within 29 s, and exactly one appears in the next four.
        Assert.DoesNotContain("Timings, last", World.Capture(() => World.Run(29f)));
        string log = World.Capture(() => World.Run(4f));
        Assert.Equal(1, Count(log, "Timings, last"));
        foreach (var part in new[] { "object loading", "location loading", "scan", "dungeon check",
            "dungeon report", "wisp update", "ping", "log writing", "warm-up", "world index", "rebuild" })
        {
            Assert.Contains("\n  " + part + " ", log);
        }
        // Settings stay in static state until the next World resets them.
        Plugin.LogTimings.Value = false;
    }
}
