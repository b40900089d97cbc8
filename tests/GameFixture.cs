using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-ins and sets up the game once, as the example host does, then runs the first round
/// frame by frame, noting whether the temporary suit textures are there.
/// </summary>
public sealed class GameFixture
{
    /// <summary>
    /// Whether moresuits/Knight.png is there after load, then after each of the round's first three
    /// frames.
    /// </summary>
    public readonly bool[] KnightTextureAtFrame = new bool[4];

    public readonly bool BrokenTextureAfterLoad;

    public GameFixture()
    {
        Host.LoadPlugins();
        Host.SetUpGame();
        BrokenTextureAfterLoad = File.Exists(Path.Combine(Host.MoreSuitsDirectory, "Broken.png"));
        Host.StartRound();

        for (int frame = 0; frame < KnightTextureAtFrame.Length; frame++)
        {
            KnightTextureAtFrame[frame] = File.Exists(Path.Combine(Host.MoreSuitsDirectory, "Knight.png"));
            PlayerLoop.RunFrame();
        }

        while (PlayerLoop.RunFrame())
        {
        }
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}
