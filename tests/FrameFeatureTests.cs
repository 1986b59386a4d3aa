using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PerformantWorld.Tests;

// Light flicker, resting smoke, far AI, smooth loading, GPU instancing, fog culling
// and fade in, each working on the stand-ins as the game and the engine drive them.
public class FrameFeatureTests : PluginTest
{
    // ----- Light flicker -----

    [Fact]
    public void FarLightStopsFlickering()
    {
        Load();
        MeasureOverlay.ShowOverlay.Value = true;
        LightFlicker torch = Object.FindObjectsByType<LightFlicker>(FindObjectsSortMode.None).Single();
        World.Frames(120);
        float alive = Private<float>(torch, "m_time");
        World.Frames(60);

        // 60 m from the camera, past FlickerDistance: the game's flicker no longer runs.
        Assert.Equal(alive, Private<float>(torch, "m_time"));
        Assert.Contains("1 of 1 lights skipped per frame", string.Join("\n", GUI.Drawn));
        World.Camera.transform.position = torch.transform.position + new Vector3(10f, 0f, 0f);
        World.Frames(1);
        Assert.True(Private<float>(torch, "m_time") > alive);
    }

    [Theory]
    [InlineData(30f, 0.2f)] // short-lived
    [InlineData(0f, 5f)] // still fading in
    public void FarLightFlickersWhileShortLivedOrFadingIn(float ttl, float fadeIn)
    {
        Load();
        var flash = new GameObject("flash");
        flash.transform.position = new Vector3(0f, 2f, 90f);
        flash.AddComponent<Light>();
        LightFlicker light = flash.AddComponent<LightFlicker>();
        light.m_ttl = ttl;
        light.m_fadeInDuration = fadeIn;
        World.Frames(120);
        Assert.Equal(2f, Private<float>(light, "m_time"), 0.01f);
    }

    // ----- Resting smoke -----

    private static Smoke Puff(float drift, bool gravity)
    {
        var go = new GameObject("puff");
        go.transform.position = new Vector3(4f, 3f, 4f);
        go.AddComponent<Rigidbody>().useGravity = gravity;
        Smoke puff = go.AddComponent<Smoke>();
        puff.m_vel = new Vector3(0f, drift, 0f);
        return puff;
    }

    [Fact]
    public void RestingPuffIsNoLongerPushed()
    {
        Load();
        // Drifting at 5 cm/s, slower than RestSpeed, for longer than RestTime.
        Rigidbody body = Puff(0.05f, false).GetComponent<Rigidbody>();
        World.Frames(90);
        body.linearVelocity = Vector3.zero;
        World.Frames(10);
        // The game would push it back towards its drift.
        Assert.True(body.linearVelocity == Vector3.zero);
    }

    [Fact]
    public void RestingPuffStillAgesFadesAfterItsTimeAndGoesAfterItsFade()
    {
        Load();
        Smoke puff = Puff(0f, false);
        puff.m_ttl = 2f;
        puff.m_fadetime = 1f;
        Rigidbody body = puff.GetComponent<Rigidbody>();
        World.Frames(72);
        body.linearVelocity = new Vector3(0f, 0.05f, 0f);
        World.Frames(78);

        Assert.True(body.linearVelocity == new Vector3(0f, 0.05f, 0f)); // resting all along
        Assert.Equal(2.5f, Private<float>(puff, "m_time"), 0.02f);
        Assert.True(puff.IsFading());
        Assert.True(puff != null);
        World.Frames(60);
        Assert.True(puff == null);
    }

    [Theory]
    [InlineData(1f, false)] // moving
    [InlineData(0.05f, true)] // slow, but under gravity
    public void MovingPuffOrOneUnderGravityIsLeftToTheGame(float drift, bool gravity)
    {
        Load();
        Rigidbody body = Puff(drift, gravity).GetComponent<Rigidbody>();
        World.Frames(90);
        body.linearVelocity = Vector3.zero;
        World.Frames(1);
        Assert.True(body.linearVelocity.y > 0f);
    }

    // ----- Far AI -----

    private BaseAI Creature(string prefab, float x) =>
        World.Scene.CreateObject(new ZDO(prefab, new Vector3(x, 0f, 0f))).GetComponent<BaseAI>();

    [Fact]
    public void FarCreatureThinksLessOftenWithTheSameTotalTime()
    {
        Load();
        World.Scene.m_prefabs.Add(World.Prefab("Deer", World.FadingShader, typeof(ZNetView), typeof(Character), typeof(AnimalAI)));
        BaseAI[] creatures = { Creature("Boar", 120f), Creature("Deer", -120f) };
        World.Frames(180); // 60 steps of 0.05 s each

        foreach (BaseAI creature in creatures)
        {
            // About every FarInterval (0.25 s), with the skipped time handed on (less than one
            // interval still owed).
            Assert.InRange(creature.GetUpdateCount(), 11, 13);
            Assert.InRange(creature.GetTimeSinceHurt(), 2.7f, 3.01f);
        }
    }

    [Theory]
    [InlineData("boss")]
    [InlineData("near player")]
    [InlineData("near peer")]
    public void BossOrCreatureNearAPlayerThinksEveryUpdate(string why)
    {
        Load();
        if (why == "near player")
        {
            World.Player.transform.position = new Vector3(100f, 0f, 0f);
        }
        if (why == "near peer")
        {
            // A dedicated server has no player of its own, only its peers.
            Object.Destroy(World.Player.gameObject);
            World.Net.m_dedicated = true;
            World.Net.AddPeer(new ZNetPeer("viking", new Vector3(100f, 0f, 0f)));
        }
        BaseAI boar = Creature("Boar", 120f);
        boar.GetComponent<Character>().m_boss = why == "boss";
        for (int i = 0; i < 10; i++)
        {
            boar.UpdateAI(0.05f);
        }
        Assert.Equal(10, boar.GetUpdateCount());
    }

    [Fact]
    public void SwitchingFarAiOffHandsBackTheTimeStillOwed()
    {
        Load();
        BaseAI boar = Creature("Boar", 120f);
        for (int i = 0; i < 7; i++)
        {
            boar.UpdateAI(0.05f);
        }
        Switch("ai", false);
        boar.UpdateAI(0.05f);
        Assert.Equal(2, boar.GetUpdateCount());
        Assert.Equal(0.4f, boar.GetTimeSinceHurt(), 0.001f);
    }

    // ----- Smooth loading -----

    // Objects the game's own loop makes in one frame with that many waiting.
    private int CreatedInOneFrameOf(int waiting)
    {
        World.Frames(1);
        int before = World.Scene.NrOfInstances();
        for (int i = 0; i < waiting; i++)
        {
            World.Scene.Enqueue(new ZDO("Coins", new Vector3(i, 0f, 50f)));
        }
        World.Frames(1);
        return World.Scene.NrOfInstances() - before;
    }

    [Fact]
    public void SmoothLoadingCreatesObjectsPerFrameHoweverLongTheQueue()
    {
        Load();
        Switch("loading", true);
        Setting<int>(typeof(SmoothLoading), "objectsPerFrame").Value = 4;
        Assert.Equal(4, CreatedInOneFrameOf(1000));
    }

    [Theory]
    [InlineData("off")]
    [InlineData("no player")]
    [InlineData("teleporting")]
    public void GamesOwnNumberWithNoPlayerWhileTeleportingOrOff(string when)
    {
        Load();
        Switch("loading", true);
        World.Frames(1);
        if (when == "off")
        {
            Switch("loading", false);
        }
        if (when == "no player")
        {
            Object.Destroy(World.Player.gameObject);
        }
        if (when == "teleporting")
        {
            World.Player.TeleportTo(new Vector3(500f, 0f, 0f));
        }
        // The game's budget of 10, and one more per 100 waiting.
        Assert.Equal(20, CreatedInOneFrameOf(1000));
    }

    // ----- GPU instancing -----

    private List<Material> PrefabMaterials() =>
        World.Scene.m_prefabs.SelectMany(prefab => prefab.GetComponent<MeshRenderer>().sharedMaterials).ToList();

    [Fact]
    public void InstancingTurnsOnForThePrefabMaterialsAndTheOverlayCountsThem()
    {
        Load();
        MeasureOverlay.ShowOverlay.Value = true;
        Switch("instancing", true);
        World.Frames(2);
        Assert.All(PrefabMaterials(), material => Assert.True(material.enableInstancing));
        Assert.Contains("on  GPU instancing - 4 materials", string.Join("\n", GUI.Drawn));
    }

    [Fact]
    public void InstancingOffTurnsBackOnlyTheMaterialsItTurnedOn()
    {
        Load();
        Material already = World.Scene.GetPrefab("Rock").GetComponent<MeshRenderer>().sharedMaterial;
        already.enableInstancing = true;
        Switch("instancing", true);
        World.Frames(1);
        Assert.Equal("3 materials", Features.Find("instancing").Describe());
        Switch("instancing", false);
        World.Frames(1);

        Assert.True(already.enableInstancing);
        Assert.All(PrefabMaterials().Where(material => material != already),
            material => Assert.False(material.enableInstancing));
    }

    // ----- Fog culling -----

    private static readonly string[] CutLayers =
    {
        "Default", "Default_small", "static_solid", "piece", "piece_nonsolid", "item", "vehicle",
        "character", "character_net", "character_noenv", "effect",
    };

    private static readonly string[] NeverCutLayers = { "terrain", "Water", "skybox" };

    private static void Fog(FogMode mode, float densityOrEnd)
    {
        RenderSettings.fog = true;
        RenderSettings.fogMode = mode;
        RenderSettings.fogDensity = densityOrEnd;
        RenderSettings.fogEndDistance = densityOrEnd;
    }

    // The listed layers drawn to that distance (0: the far clip plane), spherically; the others
    // never cut.
    private void AssertCutAt(float distance)
    {
        float[] drawnTo = World.Camera.layerCullDistances;
        Assert.All(CutLayers, layer => Assert.Equal(distance, drawnTo[LayerMask.NameToLayer(layer)], 0.01f));
        Assert.All(NeverCutLayers, layer => Assert.Equal(0f, drawnTo[LayerMask.NameToLayer(layer)]));
        Assert.Equal(distance > 0f, World.Camera.layerCullSpherical);
    }

    [Fact]
    public void FogHidesWhatItCoversUntilItClears()
    {
        Load();
        Fog(FogMode.Linear, 100f);
        World.Frames(10);
        // Solid at 100 m, cut a Margin of 1.25 past it, shadows with it.
        AssertCutAt(125f);
        Assert.Equal(125f, QualitySettings.shadowDistance);

        RenderSettings.fog = false;
        World.Frames(10);
        AssertCutAt(0f);
        Assert.Equal(150f, QualitySettings.shadowDistance);
    }

    [Theory]
    // Solid where 1% shows through: -ln(0.01) / 0.05 = 92.1 m, times 1.25.
    [InlineData(FogMode.Exponential, 0.05f, 1.25f, true, 115.13f)]
    // sqrt(-ln(0.01)) / 0.05 = 42.9 m, times a Margin of 2; shadows left alone.
    [InlineData(FogMode.ExponentialSquared, 0.05f, 2f, false, 85.84f)]
    // 20 m times 1.25 is nearer than MinimumDistance (40 m).
    [InlineData(FogMode.Linear, 20f, 1.25f, true, 40f)]
    public void EachFogModeCutsAMarginPastSolidFogNeverNearerThanTheMinimum(
        FogMode mode, float densityOrEnd, float margin, bool cullShadows, float cut)
    {
        Load();
        Setting<float>(typeof(FogCulling), "margin").Value = margin;
        Setting<bool>(typeof(FogCulling), "cullShadows").Value = cullShadows;
        Fog(mode, densityOrEnd);
        World.Frames(10);
        AssertCutAt(cut);
        Assert.Equal(cullShadows ? cut : 150f, QualitySettings.shadowDistance, 0.01f);
    }

    [Theory]
    [InlineData("feature off")]
    [InlineData("no camera")]
    public void CameraAndShadowDistancesComeBackWhenOffOrWithNoCamera(string when)
    {
        Load();
        float[] own = new float[32];
        own[LayerMask.NameToLayer("piece")] = 60f;
        own[LayerMask.NameToLayer("character")] = 200f;
        World.Camera.layerCullDistances = own;
        QualitySettings.shadowDistance = 300f;
        Fog(FogMode.Linear, 100f);
        World.Frames(10);
        Assert.Equal(60f, World.Camera.layerCullDistances[LayerMask.NameToLayer("piece")]);
        Assert.Equal(125f, World.Camera.layerCullDistances[LayerMask.NameToLayer("character")]);
        Assert.Equal(125f, QualitySettings.shadowDistance);

        if (when == "feature off")
        {
            Switch("fog", false);
        }
        else
        {
            World.Camera.enabled = false;
        }
        World.Frames(1);
        Assert.Equal(own, World.Camera.layerCullDistances);
        Assert.False(World.Camera.layerCullSpherical);
        Assert.Equal(300f, QualitySettings.shadowDistance);
    }

    // ----- Fade in -----

    [Fact]
    public void FarObjectFadesInThenTheFadeGoes()
    {
        Load();
        GameObject rock = World.Scene.CreateObject(new ZDO("Rock", new Vector3(50f, 0f, 0f)));
        LODGroup group = rock.GetComponent<LODGroup>();
        Assert.NotNull(rock.GetComponent<FadingInObject>());
        Vector3 hidden = group.localReferencePoint;
        Assert.True(hidden.magnitude > 100000f);

        World.Frames(5); // 0.08 s
        Assert.True(group.localReferencePoint == hidden);
        World.Frames(14); // 0.32 s
        Assert.True(group.localReferencePoint == Vector3.zero);
        Assert.Equal(LODFadeMode.CrossFade, group.fadeMode);
        Assert.True(group.animateCrossFading);
        World.Frames(45); // past the 0.5 s fade
        Assert.Null(rock.GetComponent<FadingInObject>());
        Assert.Null(rock.GetComponent<LODGroup>());
    }

    [Theory]
    [InlineData("near")]
    [InlineData("teleporting")]
    [InlineData("fades itself")]
    [InlineData("cannot fade")]
    public void ObjectAppearsAtOnceWhenNearLoadingFadingItselfOrUnableToFade(string why)
    {
        Load();
        World.Scene.m_prefabs.Add(World.Prefab("Tree", World.FadingShader, typeof(ZNetView), typeof(LODGroup), typeof(LodFadeInOut)));
        if (why == "teleporting")
        {
            World.Player.TeleportTo(new Vector3(500f, 0f, 0f));
        }
        string prefab = why == "fades itself" ? "Tree" : why == "cannot fade" ? "Coins" : "Rock";
        GameObject made = World.Scene.CreateObject(new ZDO(prefab, new Vector3(why == "near" ? 10f : 50f, 0f, 0f)));
        Assert.Null(made.GetComponent<FadingInObject>());
        Assert.Equal(why == "fades itself", made.GetComponent<LODGroup>() != null);
    }

    [Fact]
    public void TemporaryGroupTakesOnlyTheRenderersThatCanFade()
    {
        Load();
        GameObject cart = World.Prefab("Cart", World.FadingShader, typeof(ZNetView));
        var wheel = new GameObject("wheel");
        wheel.transform.SetParent(cart.transform);
        wheel.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        wheel.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(new Shader("Custom/Item")) };
        World.Scene.m_prefabs.Add(cart);

        GameObject made = World.Scene.CreateObject(new ZDO("Cart", new Vector3(50f, 0f, 0f)));
        Renderer[] fading = made.GetComponent<LODGroup>().GetLODs().Single().renderers;
        Assert.Equal(new Renderer[] { made.GetComponent<MeshRenderer>() }, fading);
    }

    [Fact]
    public void OwnLodGroupIsShownAtItsOwnPointAndKept()
    {
        Load();
        GameObject tower = World.Prefab("Tower", World.FadingShader, typeof(ZNetView), typeof(LODGroup));
        tower.GetComponent<LODGroup>().localReferencePoint = new Vector3(0f, 5f, 0f);
        World.Scene.m_prefabs.Add(tower);

        GameObject made = World.Scene.CreateObject(new ZDO("Tower", new Vector3(50f, 0f, 0f)));
        LODGroup group = made.GetComponent<LODGroup>();
        Assert.False(group.localReferencePoint == new Vector3(0f, 5f, 0f));
        World.Frames(60);
        Assert.Null(made.GetComponent<FadingInObject>());
        Assert.Same(group, made.GetComponent<LODGroup>());
        Assert.True(group.localReferencePoint == new Vector3(0f, 5f, 0f));
    }

    [Fact]
    public void CrossFadeDurationFollowsFadeSecondsWhileOnAndTheGamesValueWhileOff()
    {
        LODGroup.crossFadeAnimationDuration = 0.3f; // the game's own
        Load();
        Setting<float>(typeof(ObjectFadeIn), "fadeSeconds").Value = 1.5f;
        World.Frames(1);
        Assert.Equal(1.5f, LODGroup.crossFadeAnimationDuration);
        Switch("fadein", false);
        World.Frames(1);
        Assert.Equal(0.3f, LODGroup.crossFadeAnimationDuration);
    }
}
