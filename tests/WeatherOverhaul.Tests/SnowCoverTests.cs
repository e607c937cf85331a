using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace WeatherOverhaul.Tests;

public class SnowCoverTests
{
    /// <summary>
    /// Name of the child object holding a chunk's cover; the tests find the cover by it.
    /// </summary>
    private const string Cover = "WeatherOverhaul snow cover";

    // A world with a mountain chunk of the game's terrain loaded where the player stands.
    private static (Example.StandInHost host, Heightmap chunk) OnAMountain()
    {
        var host = Harness.InWorld();
        var gen = WorldGenerator.instance;
        Vector3 at = default;
        // Scans in 32-unit steps and needs mountain both 20 units before and 20 units after the
        // point on each axis, so the chunk sits inside the biome and not on its edge.
        for (int x = -4000; x <= 4000 && at == default; x += 32)
            for (int z = -4000; z <= 4000 && at == default; z += 32)
                if (gen.GetBiome(x - 20, z - 20) == Heightmap.Biome.Mountain && gen.GetBiome(x + 20, z + 20) == Heightmap.Biome.Mountain)
                    at = new Vector3(x, 0f, z);
        var go = new GameObject("Heightmap mountain");
        go.transform.SetParent(host.World.transform);
        go.transform.position = at;
        var chunk = go.AddComponent<Heightmap>();
        // The material's name carries through into the cover material's name, "WeatherOverhaul
        // snow Heightmap".
        chunk.m_material = new Material(new Shader("Custom/Heightmap")) { name = "Heightmap" };
        Player.m_localPlayer.transform.position = new Vector3(at.x, gen.GetHeight(at.x, at.z), at.z);
        return (host, chunk);
    }

    /// <summary>
    /// Returns null when the chunk has no cover child yet.
    /// </summary>
    private static MeshRenderer CoverOf(Heightmap chunk) => chunk.transform.Find(Cover)?.GetComponent<MeshRenderer>();

    // The snow builds within a time budget a frame, so how many frames it takes depends on the machine.
    private static void Until(Example.StandInHost host, System.Func<bool> done)
    {
        // Polls for at most 600 frames and does not fail on its own; callers assert after it
        // returns.
        for (int i = 0; i < 600 && !done(); i++) host.Frames(1);
    }

    private static float Ground(Vector3 p)
    {
        // The call's return value is ignored; only the height written to h is used.
        Heightmap.GetHeight(p, out float h);
        return h;
    }

    [Fact]
    public void AMountainChunkGetsASnowCoverThatThePrecipitationLandsOn()
    {
        var (host, chunk) = OnAMountain();
        Until(host, () => CoverOf(chunk) != null);
        var cover = CoverOf(chunk);
        Assert.NotNull(cover);
        Assert.True(cover.enabled);
        Assert.Equal(SnowCoverModule.SurfaceShader, cover.sharedMaterial.shader.name);
        Assert.Equal("WeatherOverhaul snow Heightmap", cover.sharedMaterial.name);
        Assert.Equal(1f, cover.sharedMaterial.GetFloat("_Terrain"));
        // The chunk's own renderer keeps the game material; the snow lives only on the separate
        // cover.
        Assert.Same(chunk.m_material, chunk.GetComponent<MeshRenderer>().sharedMaterial);
        // The tangents run along the texture's U, which grows along +X.
        Assert.All(cover.GetComponent<MeshFilter>().sharedMesh.tangents, t => Assert.True(t.x > 0f));
        // The meadow chunks by the spawn (vertex green 0) get none.
        Assert.Null(host.World.transform.Find("Heightmap 0,0").Find(Cover));
        var p = chunk.transform.position + new Vector3(3.3f, 0f, -5.6f);
        float ground = Ground(p);
        // The surface at this point lies above the bare ground by an amount bounded by the cover's
        // lift.
        Assert.InRange(PrecipitationSurface.At(p, ground), ground + 0.05f, ground + 0.39f + TerrainSnow.CoverLift);
        host.Quit();
    }

    // A mountain rock as the game places it: a network object drawing the mesh of its hit areas, each
    // area a collider of its own.
    private static MeshRenderer Rock(Example.StandInHost host, Vector3 at, string material = "rock1_mountain")
    {
        var root = new GameObject("rock_mountain");
        root.transform.SetParent(host.World.transform);
        root.transform.position = at;
        root.AddComponent<ZNetView>();
        var area = new GameObject("area");
        area.transform.SetParent(root.transform, false);
        // The hit area is a 4 x 2 x 4 box, the same size as the drawn mesh.
        area.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 4f);
        root.AddComponent<MineRock5>();
        var mesh = new Mesh { name = "rock" };
        // Bit 0 of i picks x = ±2, bit 1 picks y = ±1 and bit 2 picks z = ±2; for example, i = 5
        // gives (2, -1, 2).
        mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) * 4f - 2f, (i >> 1 & 1) * 2f - 1f, (i >> 2) * 4f - 2f)).ToArray();
        // Two triangles on the top face (vertices 2, 3, 6, 7) and two on the bottom face (vertices
        // 0, 1, 4, 5).
        mesh.triangles = new[] { 2, 6, 3, 3, 6, 7, 0, 1, 4, 1, 5, 4 };
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = root.AddComponent<MeshRenderer>();
        // The material name decides which rocks count as mountain rocks; the meadow rock in the
        // tests gets no cap.
        renderer.sharedMaterial = new Material(new Shader("Custom/StaticRock")) { name = material };
        return renderer;
    }

    // A mountain rock on the loaded mountain ground, with the graphics card for its support render.
    private static (Example.StandInHost host, MeshRenderer rock) ARockOnAMountain()
    {
        var (host, chunk) = OnAMountain();
        Graphics.Device = SupportCard;
        host.Frames(1);
        var p = chunk.transform.position + new Vector3(6f, 0f, 6f);
        // The rock stands one unit above the ground, six units along both x and z from the chunk.
        return (host, Rock(host, new Vector3(p.x, Ground(p) + 1f, p.z)));
    }

    // The graphics card for the snow's support render: each pixel of the footprint that the drawn
    // mesh's box covers reads its top (red, above the base height plus one) and an upward normal.
    private static void SupportCard(CommandBuffer buffer)
    {
        RenderTexture target = null;
        foreach (var c in buffer.Commands)
        {
            // Tracks the texture that the most recent SetRenderTarget points at; later commands in
            // the same buffer draw into it.
            if (c.Op == "SetRenderTarget") target = c.Args[0] is RenderTargetIdentifier id ? id.Texture as RenderTexture : null;
            else if (c.Op == "ClearRenderTarget" && target != null) target.Drawn = new float[target.width * target.height * 4];
            else if (c.Op == "DrawMesh" && target?.Drawn != null && c.Args[2] is Material m && m.shader.name == SnowCoverModule.SupportShader)
            {
                var mesh = (Mesh)c.Args[0];
                var matrix = (Matrix4x4)c.Args[1];
                // The box is taken from the mesh bounds' two corners moved into world space.
                Vector3 lo = matrix.MultiplyPoint(mesh.bounds.min), hi = matrix.MultiplyPoint(mesh.bounds.max);
                var footprint = m.GetVector("_Footprint");
                for (int z = 0; z < target.height; z++)
                    for (int x = 0; x < target.width; x++)
                    {
                        // Maps the pixel's centre into the footprint, whose x and y are its origin
                        // and z and w its size; with a 64-pixel width and footprint x 100, z 32,
                        // pixel 0 lands at 100 + 0.5 × 32 / 64 = 100.25.
                        float wx = footprint.x + (x + 0.5f) * footprint.z / target.width, wz = footprint.y + (z + 0.5f) * footprint.w / target.height;
                        if (wx < lo.x || wx > hi.x || wz < lo.z || wz > hi.z) continue;
                        int i = (z * target.width + x) * 4;
                        // Red holds the box top above the base height, plus one; for a top at 12
                        // over a base of 10 it reads 3.
                        target.Drawn[i] = hi.y - m.GetFloat("_BaseHeight") + 1f;
                        target.Drawn[i + 2] = 1f;
                    }
            }
        }
    }

    [Fact]
    public void AMountainRockGetsASnowCapAndItsMaterialsBackOnTeardown()
    {
        var (host, rock) = ARockOnAMountain();
        var original = rock.sharedMaterial;
        // A second rock five units away whose material name is not a mountain rock's.
        var meadowRock = Rock(host, rock.transform.position + new Vector3(5f, 0f, 0f), "rock_meadows");
        Until(host, () => rock.transform.Find("WeatherOverhaul snow cap") != null);
        Assert.Null(meadowRock.transform.Find("WeatherOverhaul snow cap"));
        Assert.Equal("rock_meadows", meadowRock.sharedMaterial.name);
        var cap = rock.transform.Find("WeatherOverhaul snow cap");
        Assert.NotNull(cap);
        Assert.Equal("WeatherOverhaul snow cap", cap.GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal("WeatherOverhaul snow rock1_mountain", rock.sharedMaterial.name);
        Assert.Equal(0f, rock.sharedMaterial.GetFloat("_SnowAmount"));
        host.Quit();
        // Quit puts back the very same material instance and deactivates the cap.
        Assert.Same(original, rock.sharedMaterial);
        Assert.False(cap.gameObject.activeSelf);
    }

    [Fact]
    public void TurningRockCapsOffGivesTheRocksTheirMaterialsBack()
    {
        var (host, rock) = ARockOnAMountain();
        var original = rock.sharedMaterial;
        Until(host, () => rock.transform.Find("WeatherOverhaul snow cap") != null);
        var cap = rock.transform.Find("WeatherOverhaul snow cap");
        Assert.NotNull(cap);
        Harness.Entry<bool>("SnowCover", "RockCaps").Value = false;
        host.Frames(65);
        Assert.Same(original, rock.sharedMaterial);
        // A destroyed Unity object compares equal to null, so this checks that the cap is gone.
        Assert.True(cap == null);
        Assert.Equal(0, SnowCoverPatches.Module.CapCount);
        host.Quit();
    }

    [Fact]
    public void ATerrainRebuildWithNewHeightsHidesTheCoverUntilItIsRebuilt()
    {
        var (host, chunk) = OnAMountain();
        Until(host, () => CoverOf(chunk) != null);
        var cover = CoverOf(chunk);
        var p = chunk.transform.position + new Vector3(3.3f, 0f, -5.6f);
        // A repaint keeps the heights, and the cover stays.
        chunk.Poke(false, paintOnly: true);
        // A paint-only change leaves the heights unchanged, so the cover stays shown.
        Assert.True(cover.enabled);
        chunk.RaiseGround(16, 16, 1.5f);
        host.Frames(1);
        // New heights hide the cover within one frame.
        Assert.False(cover.enabled);
        float ground = Ground(p);
        // While the cover is hidden, the surface falls back to the bare ground.
        Assert.Equal(ground, PrecipitationSurface.At(p, ground));
        Until(host, () => cover.enabled);
        // The rebuilt cover is the same object, shown again.
        Assert.Same(cover, CoverOf(chunk));
        Assert.True(cover.enabled);
        Assert.True(PrecipitationSurface.At(p, ground) > ground);
        host.Quit();
    }

    [Fact]
    public void ABrokenRockGetsItsMaterialsBackBeforeTheGameRebuildsIt()
    {
        var (host, rock) = ARockOnAMountain();
        var original = rock.sharedMaterial;
        Until(host, () => rock.transform.Find("WeatherOverhaul snow cap") != null);
        Assert.NotNull(rock.transform.Find("WeatherOverhaul snow cap"));
        rock.GetComponent<MineRock5>().Damage(0, 1000f);
        // The material is back as soon as Damage returns, with no frame in between.
        Assert.Same(original, rock.sharedMaterial);
        Assert.Equal(0, SnowCoverPatches.Module.CapCount);
        host.Quit();
    }

    [Fact]
    public void WalkingAwayReleasesTheCoverAndLeavingTheWorldDropsTheSurfaceHook()
    {
        var (host, chunk) = OnAMountain();
        Until(host, () => CoverOf(chunk) != null);
        Assert.NotNull(CoverOf(chunk));
        Player.m_localPlayer.transform.position = chunk.transform.position + new Vector3(400f, 0f, 0f);
        // 400 units away, 65 frames are enough for the cover to be released.
        host.Frames(65);
        Assert.Null(CoverOf(chunk));
        // The surface hook stays set while the player is in the world, even with no cover near.
        Assert.NotNull(PrecipitationSurface.Height);
        host.LeaveWorld();
        host.Frames(2);
        // Leaving the world clears the hook within two frames.
        Assert.Null(PrecipitationSurface.Height);
        host.Quit();
    }
}
