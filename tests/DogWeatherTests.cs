/*
 * Checks the shepherd in bad weather and against pirates. GrownDogAboard sets a pretend age of 400
 * days before the shepherd is given, so she is full-grown, then waits for her deck mapping. Tests
 * drive the roll, weather and pirate commands, and check four things: her animator state through
 * Seen, her Sheltering flag, the notes and sounds, and the exact text of "pirate hit" and
 * "plunder". Those replies show her effect on the pirates' nerve and on what they take.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>Jobs 12 and 13: the dog in rough seas and storms, and against Dangerous Waters' pirates.</summary>
    public class DogWeatherTests
    {
        /// <summary>A full-grown shepherd aboard the Sloop with you, her deck mapped.</summary>
        private static Game GrownDogAboard()
        {
            Game game = new Game();
            // The age is set first, so the shepherd given afterwards is already grown.
            game.Do("set Testing: Pretend age (game days) = 400", "board Sloop",
                    "set Testing: Give me a shepherd now = true");
            game.WaitFor("she has mapped the Sloop's decks");
            return game;
        }

        private static string Seen(Game game) => game.Do("see GalroLin shepherd");

        [Fact]
        public void RoughSeasSheBracesAndWalksLow()
        {
            using (var game = GrownDogAboard())
            {
                // The walk makes her follow at heel while the deck rolls, so she braces as she
                // walks. Once the player stops, she stands relaxed.
                game.Do("roll 18", "walk 0 1 3", "wait 1");
                Assert.Contains("BraceWalk", Seen(game));
                game.Do("wait 6");
                Assert.Contains("AlertRelaxed", Seen(game));
            }
        }

        [Fact]
        public void SevereStormSendsHerUnderTheQuarterdeckUntilItPasses()
        {
            using (var game = GrownDogAboard())
            {
                // A storm alone is not enough. The roll of 25 together with it sends her to
                // shelter.
                game.Do("weather storm 0.9", "roll 25", "wait 8");
                Assert.True(game.Noted("Your shepherd whines and heads for shelter."));
                Assert.True(game.Logged("the storm sends her to shelter under a deck"));
                Assert.Contains("whine", game.Sounds);
                string seen = Seen(game);
                Assert.Contains("Sleep", seen);
                Assert.True(game.Plugin.Dog.transform.localPosition.z < -1.5f, seen); // at the cabin door, aft of the stair's foot
                Assert.Contains("sheltering from the storm", game.Do("look GalroLin shepherd"));
                game.Do("click GalroLin shepherd");
                Assert.True(game.Noted("She will not come out until the storm passes."));

                // After calm returns, 35 seconds brings her out of shelter and back to heel.
                game.Do("weather clear", "roll 0", "wait 35");
                Assert.DoesNotContain("Sleep", Seen(game));
                Assert.Contains("at heel", game.Do("look GalroLin shepherd"));
            }
        }

        [Fact]
        public void ShelterWantsAStormARollAndTheSwitchButPretendingForcesIt()
        {
            using (var game = GrownDogAboard())
            {
                // A storm in a calm corner: she braces but stays put.
                game.Do("weather storm 0.9", "wait 3");
                Assert.Contains("AlertRelaxed", Seen(game));
                // Rolling short of the shelter roll: still only bracing.
                game.Do("roll 18", "wait 3");
                Assert.False(game.Noted("heads for shelter"));
                // The switch off: nothing at all, however hard the storm.
                game.Do("set Weather: She reacts to the weather = false", "roll 25", "wait 3");
                Assert.False(game.Noted("heads for shelter"));
                Assert.Contains("Idle", Seen(game));
                // A pretend storm is the test's own and overrides the switch.
                game.Do("set Testing: Pretend weather = 2", "wait 6");
                Assert.True(game.Noted("heads for shelter"));
                Assert.True(game.Plugin.Dog.Sheltering);
                // Starving, she just sleeps where she is: no shelter to refuse you from.
                game.Do("set Testing: Empty her belly now = true", "wait 1");
                Assert.False(game.Plugin.Dog.Sheltering);
            }
        }

        [Fact]
        public void PiratesSheGuardsAndHoldsOffTheBoarders()
        {
            using (var game = GrownDogAboard())
            {
                game.Do("pirate Approach 500", "wait 3");
                Assert.Contains("Sentry", Seen(game));
                Assert.Contains("growl", game.Sounds);
                Assert.True(game.Noted("Your shepherd growls at the ship bearing down on you."));
                // A shaken crew that still comes on is as close as one in pursuit.
                Assert.Equal("pirate: her nerve 100.0 -> 40.0, shaken", game.Do("pirate hit 60"));
                game.Do("wait 3");
                Assert.Contains("Protect", Seen(game));

                game.Do("pirate Pursue 300", "wait 3");
                Assert.Contains("Protect", Seen(game));
                Assert.Contains("snarl", game.Sounds);
                Assert.Equal("pirate: her nerve 40.0 -> 30.0, shaken", game.Do("pirate hit 10")); // not standing by you yet: a plain blow

                game.Do("walk 0 1 3", "pirate Alongside 30", "wait 6");
                Assert.Contains("Defend", Seen(game));
                Assert.Contains("attack", game.Sounds);
                // The player's world position is brought into her ship's frame so the two can be
                // compared on the deck plane.
                Vector3 you = game.Plugin.Dog.transform.parent.InverseTransformPoint(Refs.charController.transform.position);
                Assert.True(Vector2.Distance(new Vector2(you.x, you.z),
                    new Vector2(game.Plugin.Dog.transform.localPosition.x, game.Plugin.Dog.transform.localPosition.z)) < 2.3f);
                // While she defends, a blow counts 15 percent more: 20 becomes 23, and 30 minus 23
                // leaves 7.
                Assert.Equal("pirate: her nerve 30.0 -> 7.0, shaken", game.Do("pirate hit 20")); // 15 percent more
                // A negative hit adds nerve at face value, so 7 plus 5 gives 12.
                Assert.Equal("pirate: her nerve 7.0 -> 12.0, shaken", game.Do("pirate hit -5"));  // gains are not touched

                string plunder = game.Do("plunder");
                Assert.Equal("plunder: Pirates boarded you and took the crate and 100 Crowns.\nYour shepherd held them off the rest.", plunder);
                // The player keeps 900 Crowns after the 100 taken.
                Assert.Equal(900, PlayerGold.currency[2]);

                game.Do("pirate gone", "wait 3");
                Assert.Contains("Idle", Seen(game));
            }
        }

        [Fact]
        public void NoHelpFromAPuppyAStarvingDogOrOneOnAnotherShip()
        {
            using (var game = GrownDogAboard())
            {
                // The dog is set to save five items, more than the pirates ask for.
                game.Do("set Pirates: Items she saves from boarders = 5", "pirate Alongside 30", "wait 2");
                // Saving more items than they ask for still leaves them one.
                Assert.Contains("took the crate and", game.Do("plunder"));

                // A ten-day puppy saves nothing, so they take a different item and more Crowns.
                game.Do("set Testing: Pretend age (game days) = 10", "wait 2");
                string pup = game.Do("plunder");
                Assert.Equal("plunder: Pirates boarded you and took the salted pork and 180 Crowns.", pup);

                // A starving grown dog does not help either, and a hit of 10 stays a plain blow.
                game.Do("set Testing: Pretend age (game days) = 400", "set Testing: Empty her belly now = true", "wait 2");
                Assert.DoesNotContain("held them off", game.Do("plunder"));
                Assert.Equal("pirate: her nerve 100.0 -> 90.0, not shaken", game.Do("pirate hit 10"));

                // She is fed, then the player leaves for the Ketch, so the next plunder happens
                // with her on another ship.
                game.Do("hold salted pork", "click GalroLin shepherd", "drop", "board Ketch", "wait 2");
                Assert.False(game.Plugin.Starved);
                Assert.DoesNotContain("held them off", game.Do("plunder"));
                // The growl note was shown only once across all these phases.
                Assert.Equal(1, game.Notes.Count(n => n.Contains("growls at the ship")));
            }
        }
    }
}
