/*
 * Builds up a game state, saves it, changes it, and loads. The tests then check that the load
 * first removes the dog, the cat and the bird and then brings back what the save held. Saved
 * entries are read from the game's mod-data dictionary as strings with fields split by '|'. The
 * cases covered are a save with no dog, a dog whose ship is lost, a dog in her home, a save made
 * twice over, and unreadable entries that are logged and skipped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using StandIn;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>Job 28: the save keeps the dog, her sleep spots, the homes, the cat and the bird; a load clears them and brings them back.</summary>
    public class SaveTests
    {
        /// <summary>
        /// Gives a position in the Sloop's boat-model space, the frame used to compare saved
        /// positions.
        /// </summary>
        private static Vector3 OnSloop(Component c) => World.Sloop.boatModel.InverseTransformPoint(c.transform.position);

        /// <summary>
        /// Reads fields 2 to 4 of a '|' entry as x, y and z, with the invariant culture so the
        /// decimal point always parses.
        /// </summary>
        private static Vector3 Saved(string entry)
        {
            string[] f = entry.Split('|');
            return new Vector3(float.Parse(f[2], CultureInfo.InvariantCulture), float.Parse(f[3], CultureInfo.InvariantCulture),
                               float.Parse(f[4], CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Positions match when they lie within 0.1 of each other; the message shows both if they
        /// do not.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got) => Assert.True((want - got).magnitude < 0.1f, want + " but " + got);

        [Fact]
        public void SaveAndLoadBringBackTheDogHerSpotTheHomesTheCatAndTheBird()
        {
            using (var game = new Game())
            {
                // Before the save she is told Stay in one spot, given a sleep spot, emptied and
                // fed pork, and the cat and the bird are added, so the save holds an entry for
                // each.
                game.Do("board Sloop", "set Testing: Give me a shepherd now = true", "wait 1",
                        "house", "key LeftAlt+H", "wait 1", "board Sloop", "key LeftAlt+H", "day 10",
                        "walk 0 2.2 -4", "wait 8", "click GalroLin shepherd", "click command Stay",
                        "walk 0 2.2 -3", "click GalroLin shepherd", "click sleep spot",
                        "set Testing: Empty her belly now = true", "wait 1", "hold salted pork", "click GalroLin shepherd", "drop",
                        "set Testing: Give me a cat now = true", "set Testing: Tame the bird now = true", "wait 3", "save");
                // The mod data is copied here, so that saving or loading later cannot change what
                // is compared against.
                var saved = new Dictionary<string, string>(GameState.modData);
                GalroLinPlugin p = game.Plugin;
                Assert.True(p.SleepSpot(World.Sloop, out Vector3 spot));
                float food = p.Food;
                // The second field is the number of the ship she is on, 10 for the Sloop, as the
                // lost-ship message further down shows.
                Assert.StartsWith("2|10|", saved["GalroLin.dog"]);
                Assert.Contains("|Stay|1|", saved["GalroLin.dog"]);
                Assert.StartsWith("10:", saved["GalroLin.spots"]);
                Assert.StartsWith("20:2530:1530;", saved["GalroLin.homes"]);
                Assert.StartsWith("2|10|", saved["GalroLin.cat"]);
                Assert.StartsWith("2|0|1|", saved["GalroLin.bird"]);

                // Then the game goes on: she is told Heel, starves, gets a new sleep spot, and days pass.
                game.Do("walk 0 1 3", "click GalroLin shepherd", "click command Heel", "wait 3",
                        "click GalroLin shepherd", "click sleep spot", "set Testing: Empty her belly now = true", "day 5", "load");
                // These are null straight after the load, before any wait, which shows the load
                // removes the pets first.
                Assert.Null(p.Dog);
                Assert.Null(CatKeeper.Instance.Cat);
                Assert.Null(BirdKeeper.Instance.Bird);
                game.Do("wait 5");

                Assert.True(game.Logged("she is back aboard the Sloop from the save (Stay)."));
                Assert.Equal(Command.Stay, p.Dog.Cmd);
                Near(Saved(saved["GalroLin.dog"]), OnSloop(p.Dog));
                // Her food may have dropped by up to one point in the 5 s of play since the load.
                Assert.InRange(p.Food, food - 1f, food);
                // Her age is 10 from the saved day 10; the 5 days passed after the save are gone.
                Assert.Equal(10, p.AgeDays);
                Assert.True(p.SleepSpot(World.Sloop, out Vector3 after));
                Near(spot, after);
                // The homes string comes back exactly as it was saved.
                Assert.Equal(saved["GalroLin.homes"], HomeRefs.SaveString());
                Assert.True(game.Logged("the cat is back aboard the Sloop from the save."));
                Near(Saved(saved["GalroLin.cat"]), OnSloop(CatKeeper.Instance.Cat));
                Assert.True(game.Logged("the booby is back aboard the Sloop from the save."));
                Assert.True(BirdKeeper.Instance.Tamed);
            }
        }

        [Fact]
        public void TheBoobyFromTheSaveIsPlacedOnAHighPerch()
        {
            using (var game = new Game())
            {
                game.Do("board Sloop", "set Testing: Tame the bird now = true", "wait 1", "save", "load");
                // The bird is polled in 0.03 s steps, up to 4.5 s, until the log says she is back.
                for (int i = 0; i < 150 && !game.Logged("the booby is back aboard"); i++) game.Do("wait 0.03");
                Assert.True(game.Logged("the booby is back aboard the Sloop from the save."));
                PerchKind kind = BirdKeeper.Instance.Bird.PerchNow.Kind;
                Assert.Contains(kind, new[] { PerchKind.Mast, PerchKind.Platform, PerchKind.Yard, PerchKind.Bow });
                Assert.True(BirdKeeper.Instance.Bird.IsPerched);
            }
        }

        [Fact]
        public void ASaveWithNoDogLeavesNoneAndADogOfALostShipGoesAboardYourLastShip()
        {
            using (var game = new Game())
            {
                // The save holds no dog or cat, so the dog and cat given after it are removed by
                // the load, and no dog entry is left.
                game.Do("board Sloop", "save", "set Testing: Give me a shepherd now = true", "set Testing: Give me a cat now = true",
                        "wait 1", "load", "wait 5");
                Assert.Null(game.Plugin.Dog);
                Assert.Null(CatKeeper.Instance.Cat);
                Assert.False(GameState.modData.ContainsKey("GalroLin.dog"));

                game.Do("set Testing: Give me a shepherd now = true", "wait 1", "walk 0 1 2",
                        "click GalroLin shepherd", "click command Stay", "save", "lose Sloop", "load", "wait 5");
                Assert.True(game.Logged("the ship she was saved on (number 10) is not in this game - she is put aboard the Ketch."));
                Assert.Equal("Ketch", game.Plugin.Dog.BoatName);
                Assert.Equal(Command.Stay, game.Plugin.Dog.Cmd);
            }
        }

        [Fact]
        public void SavedInHerHomeSheIsBackInIt()
        {
            using (var game = new Game())
            {
                // The save is made after the home steps, and the Sloop is boarded before the load,
                // so she must return to the home and not to the ship you are on.
                game.Do("board Sloop", "set Testing: Give me a shepherd now = true", "wait 1",
                        "house", "key LeftAlt+H", "wait 1", "save", "board Sloop", "load", "wait 5");
                Assert.True(game.Logged("she is back aboard the home from the save (Heel)."));
                Assert.IsType<HomeRefs>(game.Plugin.Dog.Boat);
            }
        }

        [Fact]
        public void SavedBeforeSheIsPlacedAgainSheIsStillKept()
        {
            using (var game = new Game())
            {
                // A second save made before the first load has placed her again still holds her,
                // instead of dropping her.
                game.Do("board Sloop", "set Testing: Give me a shepherd now = true", "wait 1", "save", "load", "save", "load", "wait 5");
                Assert.True(game.Logged("she is back aboard the Sloop from the save (Heel)."));
                Assert.Equal("Sloop", game.Plugin.Dog.BoatName);
            }
        }

        [Fact]
        public void EntriesItCannotReadAreLoggedAndPassOver()
        {
            using (var game = new Game())
            {
                game.Do("board Sloop", "set Testing: Give me a shepherd now = true", "wait 1", "walk 0 1 2",
                        "click GalroLin shepherd", "click sleep spot", "save");
                EditSave("GalroLin.dog", "3|10|a|b");
                EditSave("GalroLin.cat", "9|9");
                EditSave("GalroLin.bird", "junk");
                // Of these spot entries, only the last can be read; it puts a spot on the Sloop at
                // (0.5, 1, 2), and the Ketch gets none.
                EditSave("GalroLin.spots", "11:zz:1:2;x;10:0.5:1:2;");
                game.Do("load", "wait 5");
                Assert.True(game.Logged("a save entry I do not read: '3|10|a|b'."));
                Assert.Null(game.Plugin.Dog);
                Assert.True(game.Logged("a save entry for the cat I do not read: '9|9'."));
                Assert.True(game.Logged("a save entry for the bird I do not read: 'junk'."));
                Assert.False(BirdKeeper.Instance.Tamed);
                Assert.False(game.Plugin.SleepSpot(World.Ketch, out _));
                Assert.True(game.Plugin.SleepSpot(World.Sloop, out Vector3 spot));
                Assert.Equal(new Vector3(0.5f, 1f, 2f), spot);
            }
        }

        /// <summary>The save file edited by hand: one entry of its mod data.</summary>
        private static void EditSave(string key, string value)
        {
            // Writes straight into the private save slot's mod data, so the next load reads the
            // edited value.
            object slot = typeof(SaveLoadManager).GetField("_slot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SaveLoadManager.instance);
            ((Dictionary<string, string>)slot.GetType().GetField("modData").GetValue(slot))[key] = value;
        }
    }
}
