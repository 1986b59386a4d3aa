/*
 * Tests that drive a simulated world frame by frame, then read the game's private fields by
 * reflection to check what each plugin feature changed. Most tests run a first pass, alter the
 * game's inputs (clutter amounts, terrain heights, settings), then repeat the pass. Whether the
 * output stays the same or follows the new inputs shows whether a result was replayed from memory
 * or built again. Features are configured through Setting<T>, keyed by the feature's type and an
 * entry name, and are turned on or off with Switch. Time advances only through World.Frames, whose
 * optional second argument is the frame length in seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PerformantWorld.Tests;

// The grass cache, terrain cache, settled structures and minimap uploads, each through
// the plugin's own patches on the game stand-in's methods.
public class CacheFeatureTests : PluginTest
{
    /// <summary>
    /// Takes the most recent overlay text drawn and returns its one line containing the label.
    /// Single makes the test fail if that line is missing or appears twice.
    /// </summary>
    private string OverlayLine(string label) =>
        GUI.Drawn.Last().Split('\n').Single(line => line.Contains(label));

    // ----- Grass cache -----

    // At (4, 4) the camera is over the middle of patch (0,0), and 81 patches lie within the game's
    // 40 m; the ClutterSystem lays out one new patch a frame.
    private void CameraAt(float x, float z) => World.Camera.transform.position = new Vector3(x, 2f, z);

    /// <summary>
    /// With the ClutterSystem laying out one new patch a frame, 90 frames cover all 81 patches in
    /// range, with nine frames to spare.
    /// </summary>
    private void Grow() => World.Frames(90);

    /// <summary>
    /// Adds a second clutter type after the game's own. Its prefab's LODGroup has one level, which
    /// draws the prefab's MeshRenderer down to 2% of the screen height.
    /// </summary>
    private void AddBush()
    {
        GameObject bush = World.Prefab("Bush", new Shader("Custom/Vegetation"), typeof(LODGroup));
        bush.GetComponent<LODGroup>().SetLODs(new[] { new LOD(0.02f, new Renderer[] { bush.GetComponent<MeshRenderer>() }) });
        World.Clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "bush", m_prefab = bush, m_amount = 2 });
    }

    /// <summary>
    /// The private m_patches is read as a plain IDictionary so that its value type need not be
    /// named. Each key is cast to Vector2Int, and each value gives its m_objects list.
    /// </summary>
    private Dictionary<Vector2Int, List<GameObject>> Patches()
    {
        var patches = new Dictionary<Vector2Int, List<GameObject>>();
        foreach (DictionaryEntry patch in Private<IDictionary>(World.Clutter, "m_patches"))
        {
            patches[(Vector2Int)patch.Key] = Private<List<GameObject>>(patch.Value, "m_objects");
        }
        return patches;
    }

    /// <summary>
    /// Uses the "R" round-trip format on all 16 entries, so two matrices compare equal only if
    /// every float matches to the last bit.
    /// </summary>
    private static string Exact(Matrix4x4 m) =>
        string.Join(",", Enumerable.Range(0, 16).Select(i => m[i / 4, i % 4].ToString("R")));

    // Every placed object of every patch: prefab, placement and instance matrices.
    private List<string> Grass()
    {
        var lines = new List<string>();
        foreach (var patch in Patches())
        {
            foreach (GameObject placed in patch.Value)
            {
                string line = patch.Key + " " + placed.name + " " +
                              Exact(Matrix4x4.TRS(placed.transform.position, placed.transform.rotation, Vector3.one));
                InstanceRenderer renderer = placed.GetComponent<InstanceRenderer>();
                if (renderer != null)
                {
                    Matrix4x4[] instances = Private<Matrix4x4[]>(renderer, "m_instances");
                    // Only the first GetInstanceCount matrices are in use; any entries after them
                    // are ignored.
                    line += string.Concat(instances.Take(renderer.GetInstanceCount()).Select(m => " " + Exact(m)));
                }
                lines.Add(line);
            }
        }
        // Ordinal sorting removes any dependence on the order in which the dictionary yields
        // patches.
        lines.Sort(StringComparer.Ordinal);
        return lines;
    }

    /// <summary>
    /// Single requires exactly one placed object in the patch whose name starts with the prefab
    /// name.
    /// </summary>
    private InstanceRenderer Instanced(Vector2Int patch, string prefab = "Grass") =>
        Patches()[patch].Single(placed => placed.name.StartsWith(prefab)).GetComponent<InstanceRenderer>();

    [Fact]
    public void GrassPatchGeneratedAgainIsReplayedFromMemory()
    {
        Load();
        AddBush();
        CameraAt(4f, 4f);
        Grow();
        List<string> first = Grass();
        // What the game's own GenerateVegPatch would place now differs from what it placed.
        World.Clutter.m_clutter[0].m_amount = 3;
        World.Clutter.m_clutter[1].m_amount = 1;

        // 1004 m east, with 8 m patches, puts the camera in patch x = 125. The next assertion
        // confirms that every patch near the origin was dropped, so coming back must bring them in
        // again.
        CameraAt(1004f, 4f);
        World.Frames(1);
        Assert.DoesNotContain(Patches().Keys, id => id.x < 100);
        CameraAt(4f, 4f);
        Grow();

        Assert.Equal(81, Patches().Count);
        // Equal to the first snapshot, even though the clutter amounts changed, so the patches
        // were replayed from memory rather than generated again.
        Assert.Equal(first, Grass());
    }

    [Fact]
    public void RememberedPatchAlreadyShownKeepsTheGameToOneNewPatchAFrame()
    {
        Load();
        CameraAt(4f, 4f);
        Grow();
        var shown = new HashSet<Vector2Int>(Patches().Keys);

        CameraAt(12f, 4f); // a patch east: a new edge, the rest remembered and shown
        World.Frames(1);

        // Exactly one id that was not shown before appears after one frame.
        Assert.Single(Patches().Keys, id => !shown.Contains(id));
    }

    [Theory]
    [InlineData("quality")]
    [InlineData("amount")]
    [InlineData("patch size")]
    public void GrassMadeBeforeASettingChangeIsMadeAgain(string change)
    {
        Load();
        CameraAt(4f, 4f);
        Grow();
        // Each case changes what the game would place. The result through the cache is then
        // compared with a run where the grass feature is switched off, so a patch remembered from
        // before the change must not be served.
        switch (change)
        {
            case "quality":
                ClutterSystem.m_settingsQuality = ClutterSystem.Quality.Low;
                World.Clutter.ApplySettings();
                break;
            case "amount":
                World.Clutter.m_amountScale = 0.5f;
                break;
            case "patch size":
                World.Clutter.m_grassPatchSize = 16f;
                break;
        }
        World.Clutter.ClearAll();
        Grow();
        List<string> throughCache = Grass();

        Switch("grass", false);
        World.Clutter.ClearAll();
        Grow();
        Assert.Equal(Grass(), throughCache);
    }

    [Fact]
    public void ResetGrassForgetsOnlyThePatchesReachingTheArea()
    {
        Load();
        CameraAt(4f, 4f);
        Grow();
        World.Clutter.m_clutter[0].m_amount = 3;

        // A radius of 1 m at (4, 4) reaches only patch (0,0), which spans 0..8 m. That patch is
        // generated again with the new amount and gets 3 instances, while (1,0) is replayed with
        // its original 20.
        World.Clutter.ResetGrass(new Vector3(4f, 0f, 4f), 1f);
        World.Clutter.ClearAll();
        World.Frames(3);

        Assert.Equal(3, Instanced(new Vector2Int(0, 0)).GetInstanceCount());
        Assert.Equal(20, Instanced(new Vector2Int(1, 0)).GetInstanceCount());
    }

    [Fact]
    public void MaxCachedPatchesForgetsTheLeastRecentlyUsed()
    {
        Load();
        Setting<int>(typeof(GrassCache), "maxPatches").Value = 100;
        CameraAt(4f, 4f);
        Grow(); // 81 kept, oldest first: (0,0) ...
        CameraAt(1004f, 4f);
        World.Frames(19); // 100 kept, (125,0) first of these
        CameraAt(4f, 4f);
        Grow(); // the 81 used again
        CameraAt(2004f, 4f);
        World.Frames(5); // 105: five must go

        // Tracing the use order: the second Grow made the 81 origin patches the most recent, so
        // the five forgotten are the oldest of the 19 around x = 125, starting with (125,0). Hence
        // (0,0) is replayed with 20 instances, while (125,0) is generated again with the new 3.
        World.Clutter.m_clutter[0].m_amount = 3;
        CameraAt(4f, 4f);
        World.Frames(1);
        Assert.Equal(20, Instanced(new Vector2Int(0, 0)).GetInstanceCount());
        CameraAt(1004f, 4f);
        World.Frames(1);
        Assert.Equal(3, Instanced(new Vector2Int(125, 0)).GetInstanceCount());
    }

    [Fact]
    public void GrassDistanceSetsTheSystemsDistanceAndZeroGivesTheGamesBack()
    {
        Load();
        CameraAt(4f, 4f);
        Grow();
        ConfigEntry<float> distance = Setting<float>(typeof(GrassCache), "grassDistance");

        // Changing the distance clears the current patches at once, which is why the count reads
        // 0. At 20 m, 21 patches come back.
        distance.Value = 20f;
        Assert.Equal(20f, World.Clutter.m_distance);
        Assert.Equal(0, World.Clutter.GetPatchCount());
        Grow();
        Assert.Equal(21, World.Clutter.GetPatchCount());

        // Zero gives the game's own 40 m back.
        distance.Value = 0f;
        Assert.Equal(40f, World.Clutter.m_distance);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MatchAllGrassGivesGrassWithoutLodTheReferenceRangeScaled(bool match)
    {
        Load();
        GameObject moss = World.Prefab("Moss", new Shader("Custom/Grass"), typeof(InstanceRenderer));
        World.Clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "moss", m_prefab = moss, m_instanced = true, m_amount = 5 });
        AddBush();
        Setting<bool>(typeof(GrassCache), "matchAllGrass").Value = match;
        Setting<float>(typeof(GrassCache), "grassDistance").Value = 80f; // twice the game's 40
        CameraAt(4f, 4f);
        World.Frames(1);

        InstanceRenderer mossPlaced = Instanced(new Vector2Int(0, 0), "Moss");
        LODGroup bush = Patches()[new Vector2Int(0, 0)].First(placed => placed.name.StartsWith("Bush")).GetComponent<LODGroup>();
        Assert.Equal(match, mossPlaced.m_useLod);
        // The stub camera's 60° field of view and lodBias of 1 give 60 × 2 × tan 30° × 0.02 ≈ 1.39
        // m as the expected size. Without matching, the group keeps its default size of 1.
        if (match)
        {
            // The grass prefab's 10..30 m, doubled.
            Assert.Equal(20f, mossPlaced.m_lodMinDistance);
            Assert.Equal(60f, mossPlaced.m_lodMaxDistance);
            // Big enough to still fill its last level's 2% of the screen at 60 m.
            Assert.Equal(60f * 2f * Mathf.Tan(30f * Mathf.Deg2Rad) * 0.02f / QualitySettings.lodBias, bush.size, 3);
        }
        else
        {
            Assert.Equal(1f, bush.size);
        }
    }

    [Fact]
    public void GroundRegeneratedUnderRememberedPatchesResetsTheGrassThere()
    {
        Load();
        CameraAt(4f, 4f);
        Grow();

        // Raises the ground under remembered patches; the third argument is the height change, as
        // with the −3 digs below.
        Heightmap.ModifyTerrain(new Vector3(4f, 0f, 4f), 6f, 3f);
        World.Frames(3);

        // The first 20 instances of patch (0,0) must each sit at the new ground height to 4
        // decimal places. A replay at the old height would fail this.
        foreach (Matrix4x4 grass in Private<Matrix4x4[]>(Instanced(new Vector2Int(0, 0)), "m_instances").Take(20))
        {
            Vector3 at = grass.MultiplyPoint3x4(Vector3.zero);
            Assert.Equal(Heightmap.GetGroundHeight(at), at.y, 4);
        }
    }

    [Fact]
    public void GrassOverlayLineCountsPatchesFromMemoryAndBuilt()
    {
        Load();
        MeasureOverlay.ShowOverlay.Value = true;
        CameraAt(4f, 4f);
        Grow(); // 81 built
        CameraAt(1004f, 4f);
        World.Frames(10); // 10 more
        CameraAt(4f, 4f);
        World.Frames(520); // 81 from memory, and the 10 s window ends

        // Counts: 81 replayed on the return, 81 + 10 built in total, and all 91 kept in memory.
        Assert.EndsWith("Grass cache - last 10s: 81 patches from memory, 91 built; 91 remembered", OverlayLine("Grass cache"));
    }

    // ----- Terrain cache -----

    private Heightmap Zone(float x, float z, bool distantLod = false)
    {
        // A bare zone at the given position, sharing the ground's material, so the game builds its
        // meshes on the next frame.
        var zone = new GameObject("zone");
        zone.transform.position = new Vector3(x, 0f, z);
        Heightmap heightmap = zone.AddComponent<Heightmap>();
        heightmap.m_isDistantLod = distantLod;
        heightmap.m_material = World.Ground.m_material;
        return heightmap;
    }

    // The collision meshes kept are baked on other threads; the world goes on meanwhile.
    private static void WaitForBakes()
    {
        // Each kept entry, and each entry waiting to be destroyed, may hold a bake task. Each is
        // given up to 5 s, and an entry with no task counts as done.
        foreach (string list in new[] { "entries", "waitingToDestroy" })
        {
            foreach (object entry in (IEnumerable)AccessTools.Field(typeof(TerrainCache), list).GetValue(null))
            {
                Assert.True(Traverse.Create(entry).Field<Task>("Bake").Value?.Wait(5000) ?? true);
            }
        }
    }

    [Fact]
    public void ZoneMadeAgainTakesTheKeptMeshes()
    {
        Load();
        World.Frames(1);
        Mesh collision = Private<Mesh>(World.Ground, "m_collisionMesh");
        Mesh render = Private<Mesh>(World.Ground, "m_renderMesh");
        Object.Destroy(World.Ground.gameObject); // walked away: the zone is unloaded
        // The Unity bool conversion is true only while an object is not destroyed, so the zone's
        // meshes outlived their zone.
        Assert.True(collision && render);
        // The game's render rebuild would fit the bounds to the mesh again.
        var untouched = new Bounds(Vector3.one * 1000f, Vector3.zero);
        // Odd bounds mark the render mesh. If the game's rebuild ran on it, the bounds would be
        // refitted and the final assertion would fail.
        render.bounds = untouched;
        WaitForBakes();

        Heightmap zone = Zone(0f, 0f);
        World.Frames(1);

        Assert.Same(collision, Private<Mesh>(zone, "m_collisionMesh"));
        Assert.Same(collision, zone.GetComponent<MeshCollider>().sharedMesh);
        Assert.Same(render, zone.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(untouched, render.bounds);
    }

    [Fact]
    public void ZoneWhoseHeightsChangedIsRebuilt()
    {
        Load();
        World.Frames(1);
        Mesh kept = Private<Mesh>(World.Ground, "m_collisionMesh");
        Object.Destroy(World.Ground.gameObject);
        // Changed heights under the unloaded zone must stop the kept mesh from being reused. The
        // new collision mesh shows the 2 m rise, with a vertex above 1.9.
        Heightmap.ModifyTerrain(Vector3.zero, 4f, 2f);
        WaitForBakes();

        Heightmap zone = Zone(0f, 0f);
        World.Frames(1);

        Assert.NotSame(kept, Private<Mesh>(zone, "m_collisionMesh"));
        Assert.Contains(Private<Mesh>(zone, "m_collisionMesh").vertices, vertex => vertex.y > 1.9f);
    }

    [Fact]
    public void MaxCachedZonesDropsTheOldestWhoseMeshesGoOnceBaked()
    {
        Load();
        Setting<int>(typeof(TerrainCache), "maxZones").Value = 8;
        // Nine zones at x = 100..900 against a limit of 8, so the first zone is the one to drop.
        Heightmap[] zones = Enumerable.Range(1, 9).Select(i => Zone(100f * i, 0f)).ToArray();
        World.Frames(1);
        Mesh[] collision = zones.Select(zone => Private<Mesh>(zone, "m_collisionMesh")).ToArray();
        Mesh[] render = zones.Select(zone => Private<Mesh>(zone, "m_renderMesh")).ToArray();

        // The physics engine is busy: no bake finishes until it is let go.
        object bakes = AccessTools.Field(typeof(Physics), "baked").GetValue(null);
        Monitor.Enter(bakes);
        try
        {
            foreach (Heightmap zone in zones)
            {
                Object.Destroy(zone.gameObject);
            }
            World.Frames(1);
            Assert.True(collision[0] && render[0]);
        }
        finally
        {
            Monitor.Exit(bakes);
        }
        WaitForBakes();
        World.Frames(1);

        // Once the bakes finish, zone 0's meshes are gone while zone 1's are still kept.
        Assert.False(collision[0] || render[0]);
        Assert.True(collision[1] && render[1]);
    }

    [Fact]
    public void DistantLodZoneIsNeverKept()
    {
        Load();
        Heightmap zone = Zone(0f, 500f, distantLod: true);
        World.Frames(1);
        Mesh render = Private<Mesh>(zone, "m_renderMesh");

        // A distant LOD zone's render mesh is destroyed together with the zone, not kept.
        Object.Destroy(zone.gameObject);

        Assert.False(render);
    }

    [Fact]
    public void WorldClosingDropsEveryKeptZone()
    {
        Load();
        World.Frames(1);
        Mesh render = Private<Mesh>(World.Ground, "m_renderMesh");
        Object.Destroy(World.Ground.gameObject);

        // Closing the world drops even the zone just kept. After bakes and a frame, its render
        // mesh is destroyed.
        World.Close();
        WaitForBakes();
        World.Frames(1);

        Assert.False(render);
    }

    // ----- Settled structures -----

    // Built as the game makes a piece, standing on the ground unless raised.
    private WearNTear Piece(float x, float z, float above = 0f)
    {
        var at = new Vector3(x, 0f, z);
        // The piece is placed at ground height plus the given offset, so with no offset it rests
        // on the terrain.
        at.y = Heightmap.GetGroundHeight(at) + above;
        return World.Scene.CreateObject(new ZDO("wood_wall", at)).GetComponent<WearNTear>();
    }

    // Each frame of half a second is one support check for every piece.
    private void Checks(int count) => World.Frames(count, 0.5f);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SettledPieceStopsCheckingItsSupport(bool enabled)
    {
        Load();
        Switch("structures", enabled);
        WearNTear piece = Piece(200f, 200f);
        Checks(6); // five unchanged: settled

        Heightmap.ModifyTerrain(new Vector3(200f, 0f, 200f), 4f, -3f); // its ground dug away
        Checks(4);

        // With the feature on, the settled piece keeps its last support of 100 after losing its
        // ground. With it off, the next checks find 0.
        Assert.Equal(enabled ? 100f : 0f, piece.GetSupport());
    }

    [Theory]
    [InlineData("piece built near")]
    [InlineData("piece destroyed near")]
    [InlineData("its cached support cleared")]
    [InlineData("neighbour's support changed")]
    public void SettledPieceWakes(string cause)
    {
        Load();
        WearNTear piece = Piece(200f, 200f);
        WearNTear near = Piece(205f, 200f); // within WakeRadius, not touching
        near.m_noSupportWear = false; // stands on without its ground rather than falling
        Checks(6);
        Heightmap.ModifyTerrain(new Vector3(202.5f, 0f, 200f), 6f, -3f); // both lose their ground

        switch (cause)
        {
            case "piece built near":
                Piece(200f, 195f);
                break;
            case "piece destroyed near":
                Object.Destroy(near.gameObject);
                break;
            case "its cached support cleared":
                piece.ClearCachedSupport();
                break;
            case "neighbour's support changed":
                near.ClearCachedSupport();
                break;
        }
        // Three half-second checks are enough for the woken piece to see that it has lost its
        // ground.
        Checks(3);

        Assert.Equal(0f, piece.GetSupport());
    }

    [Fact]
    public void UnsupportedPieceNeverSettles()
    {
        Load();
        // Raised 3 m with nothing under it, so every check finds it unsupported.
        WearNTear piece = Piece(200f, 200f, above: 3f);
        piece.m_noSupportWear = false; // hangs on without falling
        Checks(8);

        Heightmap.ModifyTerrain(new Vector3(200f, 0f, 200f), 4f, 3f); // the ground comes up to it
        Checks(2);

        // Because it never settled, it keeps checking and finds full support once the ground
        // reaches it.
        Assert.Equal(100f, piece.GetSupport());
    }

    [Fact]
    public void SettledPieceChecksAgainAfterAboutRecheckSeconds()
    {
        Load();
        Setting<float>(typeof(SettledStructures), "recheckSeconds").Value = 10f;
        WearNTear piece = Piece(200f, 200f);
        Checks(6);
        Heightmap.ModifyTerrain(new Vector3(200f, 0f, 200f), 4f, -3f);

        // 26 checks at 0.5 s make 13 s, past the latest allowed recheck of 12.5 s (10 s plus a
        // quarter).
        Checks(26); // 13 s: past 10 s give or take a quarter

        Assert.Equal(0f, piece.GetSupport());
    }

    [Fact]
    public void StructuresOverlayLineGivesChecksRunSkippedAndPiecesSettled()
    {
        Load();
        MeasureOverlay.ShowOverlay.Value = true;
        Checks(24); // the example's three walls; the window from the first frame ends on the 21st

        // Each wall checks five times, settles, and is skipped for the window's other 14 frames.
        Assert.Matches(@"Settled structures - last 10s: 15 checks \([\d.]+ ms\), 42 skipped; 3 of 3 pieces settled$",
            OverlayLine("Settled structures"));
    }

    // ----- Minimap uploads -----

    private Texture2D Fog => Private<Texture2D>(World.Minimap, "m_fogTexture");

    // Runs east, one fog pixel (16 m) a frame of a tenth of a second: new fog every frame.
    private void Explore(int frames)
    {
        // Every frame moves the player one fog pixel east, so every frame reveals fog that needs
        // uploading.
        for (int i = 0; i < frames; i++)
        {
            World.Player.transform.position += new Vector3(16f, 0f, 0f);
            World.Frames(1, 0.1f);
        }
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 55)]
    public void ExploringUploadsTheFogAtMostOncePerInterval(bool enabled, int uploads)
    {
        Load();
        Switch("minimap", enabled);
        int before = Fog.ApplyCount;

        // With the feature off, the game uploads on each of the 55 frames. With it on, uploads
        // happen only when an interval begins.
        Explore(55); // 5.5 s: two intervals begun

        Assert.Equal(uploads, Fog.ApplyCount - before);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HeldBackUploadGoesUpAfterTheIntervalOrAtOnceOnTheBigMap(bool bigMap)
    {
        Load();
        // After ten frames only the first upload has gone up, leaving the changes of the other
        // nine frames waiting.
        Explore(10); // the first uploads, the other nine are held back
        int held = Fog.ApplyCount;
        if (bigMap)
        {
            World.Minimap.SetMapMode(Minimap.MapMode.Large);
        }

        World.Frames(1, 0.1f);
        // Opening the large map sends the held-back fog on the very next frame; on the minimap it
        // stays held.
        Assert.Equal(bigMap ? held + 1 : held, Fog.ApplyCount);
        World.Frames(45, 0.1f); // standing still past the interval
        // The 4.5 s spent standing still pass the interval, and one upload carries every held
        // change, whichever map is open.
        Assert.Equal(held + 1, Fog.ApplyCount);
    }
}
