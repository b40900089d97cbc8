/*
 * Checks what the suit plug-in does to textures, materials and meshes: the temporary texture
 * copies recorded by the shared fixture, the emissive settings on suit materials, how a worn suit
 * splits the player mesh into submeshes, and that disconnecting restores the renderers. All tests
 * share one loaded game, so each test that dresses a player sets the second player's suit ID and
 * runs a round before it checks anything.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

[Collection("Game")]
public sealed class MaterialTests
{
    private readonly GameFixture fixture;

    public MaterialTests(GameFixture fixture)
    {
        this.fixture = fixture;
    }

    private static PlayerControllerB Wearer => Host.Players[1];

    [Fact]
    public void SuitTextureIsCopiedAtLoadOnlyForParsedSuitsAndRemovedTwoFramesIntoTheRound()
    {
        // Knight.png exists after load and after the round's first and second frames, and is gone
        // after the third frame.
        Assert.Equal(new[] { true, true, true, false }, fixture.KnightTextureAtFrame);
        // Broken gets no copy at all, since only suits that parse are copied.
        Assert.False(fixture.BrokenTextureAfterLoad);
    }

    [Fact]
    public void EmissiveLayerIsSetOnTheSuitMaterialAndAnUnparsableAlphaStaysOne()
    {
        Material knight = Suit("Knight").suitMaterial;
        Assert.Equal("BM_Suits_emissive_mask", knight.GetTexture("_EmissiveColorMap").name);
        Assert.Equal(1f, knight.GetFloat("_UseEmissiveIntensity"));
        Assert.Equal(4f, knight.GetFloat("_EmissiveIntensity"));
        Assert.Equal(new Color(1f, 0.5f, 0f, 0.8f), knight.GetColor("_EmissiveColor"));
        Assert.True(knight.IsKeywordEnabled("_EMISSIVE_COLOR_MAP"));
        // Visor's alpha cannot be parsed, so its emissive alpha stays at 1.
        Assert.Equal(new Color(0.2f, 0.4f, 0.6f, 1f), Suit("Visor").suitMaterial.GetColor("_EmissiveColor"));
    }

    [Fact]
    public void FirstMatchingLayerTakesTheMaskedTrianglesAndALayerWithoutMaterialIsSkipped()
    {
        Wearer.currentSuitID = Host.Unlockables.unlockables.IndexOf(Suit("Visor"));
        Host.RunRound();

        foreach (SkinnedMeshRenderer renderer in Host.Renderers(Wearer))
        {
            Mesh mesh = renderer.sharedMesh;
            // The index count divided by 3 gives triangles per submesh: submesh 0 keeps 64,
            // submesh 1 takes the other 64, and submesh 2 gets none.
            Assert.Equal(new[] { 64, 64, 0 }, Enumerable.Range(0, mesh.subMeshCount).Select(i => (int)mesh.GetIndexCount(i) / 3));
            // Submesh 1 holds only the triangles lying in the masked left half of the UVs, and
            // submesh 0 holds none of them.
            Assert.All(mesh.GetTriangles(1).Chunk(3), triangle => Assert.True(IsOnLeftHalf(mesh, triangle)));
            Assert.All(mesh.GetTriangles(0).Chunk(3), triangle => Assert.False(IsOnLeftHalf(mesh, triangle)));
            Assert.Equal(
                new[] { "BM_Suits_Visor_Glass", "BM_Suits_Visor_Transparent" },
                renderer.sharedMaterials.Skip(1).Select(material => material.name));
            // The first layer's material keeps the suit texture as its main texture.
            Assert.Equal("BM_Suits_Visor", renderer.sharedMaterials[1].mainTexture.name);
        }
    }

    [Fact]
    public void DisconnectGivesTheRenderersBackTheirOriginalMeshAndMaterials()
    {
        // Disconnecting first clears any suit mesh an earlier test left, so the mesh and materials
        // captured next are the originals.
        GameNetworkManager.Instance.Disconnect();
        SkinnedMeshRenderer renderer = Wearer.thisPlayerModel;
        Mesh mesh = renderer.sharedMesh;
        Material[] materials = renderer.sharedMaterials;
        Wearer.currentSuitID = Host.Unlockables.unlockables.IndexOf(Suit("Knight"));
        Host.RunRound();
        // Running the round with Knight worn puts a new mesh on the renderer.
        Assert.NotSame(mesh, renderer.sharedMesh);

        GameNetworkManager.Instance.Disconnect();
        Assert.Same(mesh, renderer.sharedMesh);
        // This is the same array instance, not just an array with equal contents.
        Assert.Same(materials, renderer.sharedMaterials);
    }

    private static UnlockableItem Suit(string name)
    {
        return Host.Unlockables.unlockables.Single(suit => suit.unlockableName == name);
    }

    private static bool IsOnLeftHalf(Mesh mesh, int[] triangle)
    {
        // All three vertices must lie on the left, so a triangle with u values 0.2, 0.5 and 0.6
        // does not count as on the left half.
        return triangle.All(index => mesh.uv[index].x <= 0.5f);
    }
}
