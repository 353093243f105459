/*
 * Checks that loading the plug-in reads its settings file and installs only its own Harmony
 * patches, and that unloading takes those patches away again.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace Wispbone.Tests;

public class LoaderTests
{
    /// <summary>
    /// Keeps only the methods whose patch owners include the plug-in's ID, named as Type.Method and
    /// sorted so the check does not depend on the order patches were applied.
    /// </summary>
    private static string[] OwnPatches() => Harmony.GetAllPatchedMethods()
        .Where(m => Harmony.GetPatchInfo(m).Owners.Contains(World.Guid))
        .Select(m => m.DeclaringType!.Name + "." + m.Name).OrderBy(n => n).ToArray();

    [Fact]
    public void LoadsWithItsSettingsAndPatches()
    {
        // Destroying the loader first means Load builds a new one, so the settings file it writes
        // is the one read.
        World.Unload();
        World.Load();

        // Range = 5 in the file is clamped to 10; the Ping section's Enabled = false leaves the
        // general Enabled alone.
        Assert.Equal(10f, Plugin.Range.Value);
        Assert.False(Plugin.Ping.Value);
        Assert.True(Plugin.Enabled.Value);
        Assert.Equal(new[] { "LocationProxy.SpawnLocation", "SE_Demister.UpdateStatusEffect",
            "ZNetView.Awake", "ZoneSystem.Start" }, OwnPatches());
    }

    [Fact]
    public void UnloadingRemovesThePatches()
    {
        // The constructor loads the plug-in when no loader is present, so there are patches for
        // Unload to remove.
        new World();
        World.Unload();

        Assert.Empty(OwnPatches());
    }
}
