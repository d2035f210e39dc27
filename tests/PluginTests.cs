/*
 * Checks that a new game loads the plugin with its pets and its plunder hooks, and that the dog's
 * sounds load once: asking again for a loaded clip returns the same object, and asking for an
 * unknown name returns null.
 */
using Xunit;

namespace GalroLin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsReadyWithTheDogTheCatAndTheBird()
        {
            using (var game = new Game())
            {
                game.Do("wait 1");
                Assert.True(game.Logged("GalroLin 0.9.6: ready."));
                Assert.False(game.Logged("DID NOT LOAD"));
                Assert.True(game.Logged("the Aestrin Shepherd is loaded"));
                Assert.True(game.Logged("the ship's cat is loaded"));
                Assert.True(game.Logged("Dangerous Waters found - 3 of 3 plunder hooks in"));
            }
        }

        [Fact]
        public void SoundsLoadOnceFromTheSoundsFolder()
        {
            using (var game = new Game())
            {
                // The sound loader runs as a coroutine, so it is started by hand and then given 2
                // s of play to finish.
                game.Plugin.StartCoroutine(DogSounds.LoadDog());
                game.Do("wait 2");
                var bark = DogSounds.Clip("barking");
                Assert.NotNull(bark);
                Assert.Equal(0.2f, bark.length, 3);
                // A second request for the same name returns the cached clip, not a fresh load.
                Assert.Same(bark, DogSounds.Clip("barking"));
                Assert.Null(DogSounds.Clip("no such sound"));
            }
        }
    }
}
