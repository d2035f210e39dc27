/*
 * Checks the shepherd aboard through the same Game harness. WithHer boards the Sloop, gives a
 * shepherd, waits until she has mapped the decks, and only then runs the test's own commands. Each
 * test therefore starts with her on a mapped deck. Her, At and FlatFrom read the dog object
 * directly: who she is, where she stands on her ship, and how far she is on the deck plane. Tests
 * compare those readings, her Cmd and Boat, and the "see" and "look" replies against the player's
 * commands.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>The dog aboard (jobs 5, 6, 7, 11, 14 and 15): her board, the commands, walking the deck, petting,
    /// Here, left alone and her ship lost. Each game starts aboard the Sloop with a shepherd given for testing.</summary>
    public class DogAboardTests
    {
        /// <summary>
        /// The caller's lines run only after the mapping, so walks and commands act on a dog who
        /// already knows the deck.
        /// </summary>
        private static Game WithHer(params string[] lines)
        {
            Game game = new Game();
            game.Do("board Sloop", "set Testing: Give me a shepherd now = true");
            game.WaitFor("she has mapped the Sloop's decks");
            game.Do(lines);
            return game;
        }

        /// <summary>
        /// This becomes null once she is lost.
        /// </summary>
        private static ShepherdDog Her(Game game) => game.Plugin.Dog;

        /// <summary>Where she stands on her ship (ship-local).</summary>
        private static Vector3 At(Game game) => Her(game).transform.localPosition;

        /// <summary>
        /// Ignores height, so a dog on a stair step still counts as close. p must be in the same
        /// frame as her local position.
        /// </summary>
        private static float FlatFrom(Game game, Vector3 p) => Vector2.Distance(new Vector2(At(game).x, At(game).z), new Vector2(p.x, p.z));

        private static string Seen(Game game) => game.Do("see GalroLin shepherd");

        [Fact]
        public void HerBoardHoldsTheCommandsAndHerLookSaysWhatSheDoes()
        {
            using (Game game = WithHer())
            {
                string look = game.Do("look click her");
                Assert.Contains("Your shepherd, a puppy", look);
                Assert.Contains("at heel, food 100%", look);
                game.Do("click click her");
                string board = game.Do("see commands");
                // Each command must show on her board as a text element with that exact word.
                foreach (string word in new[] { "Food", "Heel", "Stay", "Sleep", "Sleep spot", "Pet" })
                    Assert.Contains("text \"" + word + "\"", board);
                game.Do("click command Stay");
                Assert.Equal(Command.Stay, Her(game).Cmd);
                Assert.Contains("staying", game.Do("look click her"));
            }
        }

        [Fact]
        public void AtHeelSheFollowsDownTheDeckAndUpTheStairFlight()
        {
            // Four seconds after the player walks off, she is already moving after them.
            using (Game game = WithHer("walk 0 1 5", "wait 4"))
            {
                Assert.Matches(", (Walk|Trot)", Seen(game));
                game.Do("wait 16");
                // After 16 more seconds she has caught up to heel, 1 to 2.3 m away on the deck
                // plane.
                float off = FlatFrom(game, Player.Feet);
                Assert.InRange(off, 1f, 2.3f);
                // This walk goes up the stair flight, and her height of about 2.2 shows she
                // followed the player up.
                game.Do("walk 0 2.2 -3", "wait 30");
                Assert.InRange(At(game).y, 2.1f, 2.3f);
                Assert.InRange(FlatFrom(game, Player.Feet), 0.5f, 2.3f);
                Assert.Contains("on the Sloop, shown", Seen(game));
            }
        }

        [Fact]
        public void StayHoldsHerSpotUntilSheIsBoredAndGoesFree()
        {
            // 0.1 stay minutes per day of her age makes a puppy's stay short enough to run out
            // within seconds.
            using (Game game = WithHer("set Dog: Stay minutes for each day of age = 0.1", "click click her", "click command Stay"))
            {
                Vector3 spot = At(game);
                game.Do("walk 0 1 4", "wait 4");
                // Four seconds after the player leaves, she has moved less than 5 cm.
                Assert.True(FlatFrom(game, spot) < 0.05f);
                Assert.Contains("Guard", Seen(game));
                game.Do("wait 4");
                Assert.True(game.Logged("she has stayed long enough and gives it up"));
                Assert.Equal(Command.Free, Her(game).Cmd);
                Assert.Contains("off on her own", game.Do("look click her"));
            }
        }

        [Fact]
        public void SleepTakesHerToHerSleepSpotWhereSheLiesDownThenSleeps()
        {
            // The sleep spot is set where the player stands, which is why Player.Feet is read just
            // after.
            using (Game game = WithHer("walk 0.5 1 -0.5", "click click her", "click sleep spot"))
            {
                Assert.True(game.Noted("Her sleep spot on the Sloop is here."));
                Vector3 spot = Player.Feet;
                game.Do("walk 0 1 3.5", "wait 12", "click click her", "click command Sleep", "wait 12");
                Assert.True(FlatFrom(game, spot) < 0.5f);
                Assert.Contains("AlertRelaxed", Seen(game));
                Assert.Contains("asleep", game.Do("look click her"));
                // Waits up to 13 steps of 30 seconds for her to pass from lying to asleep.
                for (int i = 0; i < 13 && !Seen(game).Contains(", Sleep"); i++) game.Do("wait 30");
                Assert.Contains(", Sleep", Seen(game));
                // On the Ketch she has no sleep spot, so Sleep is obeyed where she is.
                game.Do("board Ketch", "set Dog: Here now = true", "wait 1", "click click her", "click command Sleep");
                Assert.True(game.Noted("She has no sleep spot on this ship, so she sleeps where she is."));
            }
        }

        [Fact]
        public void FreeSheWandersAndTheClockSendsHerToBedAndWakesHer()
        {
            // With the short stay, seven seconds is enough for her to give up and go free.
            using (Game game = WithHer("set Dog: Stay minutes for each day of age = 0.1", "click click her", "click command Stay", "walk 0 1 4", "wait 7"))
            {
                Assert.Equal(Command.Free, Her(game).Cmd);
                Vector3 was = At(game);
                game.Do("wait 60");
                Assert.True(FlatFrom(game, was) > 0.5f);
                // At hour 21 the clock sends a free dog to sleep.
                game.Do("hour 21", "wait 1");
                Assert.Equal(Command.Sleep, Her(game).Cmd);
                // Setting the hour just short of six lets the wait carry the clock past sunrise,
                // which wakes her back to Free.
                game.Do("hour 5.95", "wait 8");
                Assert.True(game.Logged("the sun is up and so is she"));
                Assert.Equal(Command.Free, Her(game).Cmd);
            }
        }

        [Fact]
        public void PettedWithinReachSheLeansInAndFartherOffSheIsOutOfReach()
        {
            // From 3.5 m away the pet is out of reach.
            using (Game game = WithHer("walk 0 1 3.5", "click click her", "click pet"))
            {
                Assert.True(game.Noted("Get closer to pet her."));
                Assert.False(game.Noted("leans into your hand"));
                game.Do("walk -0.7 1 -0.3", "click click her", "click pet", "wait 1");
                Assert.True(game.Noted("Your shepherd leans into your hand."));
                Assert.Contains("AlertRelaxed", Seen(game));
                Assert.Contains("pant", game.Sounds);
            }
        }

        [Fact]
        public void HereBringsHerToHeelAboardYourOtherShipAndIntoYourHouse()
        {
            using (Game game = WithHer("click click her", "click command Stay", "walk 0 1 5", "wait 5", "key LeftAlt+H"))
            {
                Assert.True(game.Noted("Your shepherd comes to heel."));
                Assert.Equal(Command.Heel, Her(game).Cmd);
                game.Do("wait 12");
                Assert.InRange(FlatFrom(game, Player.Feet), 0.5f, 2.3f);
                // The Trader is not the player's ship, so she stays with the Sloop.
                game.Do("board Trader", "key LeftAlt+H");
                Assert.True(game.Noted("She only comes aboard a ship of yours."));
                Assert.Equal(World.Sloop, Her(game).Boat);
                // The Here setting brings her aboard the Ketch.
                game.Do("board Ketch", "set Dog: Here now = true", "wait 1");
                Assert.True(game.Noted("The Ketch is your shepherd's home now."));
                Assert.Equal(World.Ketch, Her(game).Boat);
                game.Do("house", "key LeftAlt+H");
                Assert.True(game.Noted("This house is your shepherd's home now."));
                Assert.Contains("on Gold Rock City, shown", Seen(game));
            }
        }

        [Fact]
        public void LeftAloneSheHowlsAndAsAPuppySheWhines()
        {
            // With calls after one minute, 58 seconds alone is still short of the threshold. The
            // next four seconds pass it and bring the whine.
            using (Game game = WithHer("set Dog: Calls for you after (minutes alone) = 1", "ashore goldrock", "wait 58"))
            {
                Assert.DoesNotContain(game.Sounds, s => s.StartsWith("puppy_whine"));
                game.Do("wait 4");
                Assert.Contains(game.Sounds, s => s.StartsWith("puppy_whine"));
                // At a pretend age of 100 days she howls instead. The loop waits up to 13 steps of
                // ten seconds for it.
                game.Do("set Testing: Pretend age (game days) = 100");
                for (int i = 0; i < 13 && !game.Sounds.Contains("howl"); i++) game.Do("wait 10");
                Assert.Contains("howl", game.Sounds);
            }
        }

        [Fact]
        public void HerShipLostSheGoesAboardYourOtherOrIsLost()
        {
            using (Game game = WithHer("lose Sloop", "wait 3"))
            {
                Assert.True(game.Logged("her ship is gone - she goes aboard the Ketch."));
                Assert.Equal(World.Ketch, Her(game).Boat);
                Assert.Contains("on the Ketch, shown", Seen(game));
                // With the Ketch lost too, no ship of the player's is left, so she is removed.
                game.Do("lose Ketch", "wait 3");
                Assert.True(game.Logged("you have no other: she is lost."));
                Assert.True(game.Noted("Your shepherd went down with her ship."));
                Assert.Null(Her(game));
            }
        }

        [Fact]
        public void SheRefusesWhenStarvingAndHereRefusesOffYourShipsOrWithNoDog()
        {
            using (Game game = new Game())
            {
                game.Do("board Sloop", "key LeftAlt+H");
                Assert.True(game.Noted("You have no shepherd."));
                game.Do("set Testing: Give me a shepherd now = true", "wait 1", "ashore goldrock", "key LeftAlt+H");
                Assert.True(game.Noted("Stand on a ship of yours, or in a home of yours, to call her."));
                // A starving dog ignores Stay, so her command stays Heel.
                game.Do("board Sloop", "set Testing: Empty her belly now = true", "wait 1", "click click her", "click command Stay");
                Assert.True(game.Noted("She is too hungry to mind you. Feed her."));
                Assert.Equal(Command.Heel, Her(game).Cmd);
                game.Do("click click her", "click pet");
                Assert.True(game.Noted("She is too hungry to care. Feed her."));
                Assert.Contains("starving", game.Do("look click her"));
            }
        }

        [Fact]
        public void TheClockAndHerStayAndHerCallsKeepToTheirRules()
        {
            using (Game game = WithHer("set Dog: Stay minutes for each day of age = 0.1", "set Dog: Calls for you after (minutes alone) = 1"))
            {
                // At heel she is not sent to bed at night.
                game.Do("hour 21", "wait 1");
                Assert.Equal(Command.Heel, Her(game).Cmd);
                // Told Sleep, left alone she does not call.
                game.Do("click click her", "click command Sleep", "ashore goldrock", "wait 70");
                Assert.DoesNotContain(game.Sounds, s => s.StartsWith("puppy_whine"));
                // Her stay time runs only with you aboard.
                game.Do("board Sloop", "hour 10", "click click her", "click command Stay", "ashore goldrock", "wait 10");
                Assert.Equal(Command.Stay, Her(game).Cmd);
                game.Do("board Sloop", "wait 7");
                Assert.Equal(Command.Free, Her(game).Cmd);
            }
        }
    }
}
