/*
 * Asserts, on the game the shared fixture loaded, which of two BM_Suits plug-ins the loader
 * started.
 */
using BepInEx.Bootstrap;
using Xunit;

[Collection("Game")]
public sealed class LoadTests
{
    [Fact]
    public void LoaderStartsBmSuitsSkipsTheOneWithoutItsDependencyAndTheRoundRunsItsPostfixes()
    {
        Assert.True(Chainloader.Plugins.ContainsKey("com.obdatro.BM_Suits"));
        Assert.False(Chainloader.Plugins.ContainsKey("miredor.bm_suits"));
        // The controller lives on the loader's manager object, and the first suit received a jump
        // clip.
        Assert.Same(Chainloader.ManagerObject, BMSuitsController.Instance.gameObject);
        Assert.NotNull(Host.Unlockables.unlockables[0].jumpAudio);
    }
}
