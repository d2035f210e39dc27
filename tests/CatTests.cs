/*
 * Drives a text-command Game harness to check the cat: the tavern cat at Gold Rock, adopting her
 * by feeding her, her hunts and roosts under way, her food and the slower spoiling of food near
 * her, her moves between ships and houses, her refusals, and her behaviour in rough weather and at
 * night. Each test builds a Game, either directly or through WithCat, and sends commands with Do.
 * It then asserts on the log, the notes shown to the player, the sounds played and the replies to
 * "see" and "look". State and At parse those replies. Food reads the cat's belly through the
 * static CatKeeper.Instance rather than through the game.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    public class CatTests
    {
        /// <summary>
        /// The name that "see" and "look" use for the adopted cat. The cat still in the tavern is
        /// found as "GalroLin tavern cat" instead.
        /// </summary>
        const string Her = "Ship's cat";

        // The animator state that `see` gives, and the place: (x, y, z) island- or ship-local.
        static string State(Game g, string name) => g.Do("see " + name).Split(", ").Last();
        /// <summary>
        /// Takes the first "(x, y, z)" group in a reply or log line. The numbers may be negative,
        /// and they are parsed with the invariant culture so that "2.78" reads the same under any
        /// machine locale.
        /// </summary>
        static Vector3 At(string seen)
        {
            // The pattern needs exactly ", " between the numbers. On no match each group's Value
            // is empty, and float.Parse then throws a FormatException.
            var m = Regex.Match(seen, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new Vector3(F(1), F(2), F(3));
        }
        static float Food => CatKeeper.Instance.Food;
        /// <summary>
        /// Counts every played sound whose name starts with cat_purr, so all purr variants count.
        /// Tests compare this count before and after a wait to tell whether she is still purring.
        /// </summary>
        static int Purrs(Game g) => g.Sounds.Count(s => s.StartsWith("cat_purr"));


        /// <summary>
        /// The caller's commands run before the cat is given, so any setting or boarding they make
        /// is already in place when she arrives. The two-second wait gives her time to appear.
        /// </summary>
        static Game WithCat(params string[] first)
        {
            var g = new Game();
            g.Do(first);
            g.Do("set Testing: Give me a cat now = true", "wait 2");
            return g;
        }

        [Fact]
        public void Job17_TheTavernCatSitsOnTheTablePurrsNearAndChangesPoses()
        {
            using var game = new Game();
            // Five seconds ashore is enough for the tavern cat to pick a table and settle on it.
            game.Do("ashore goldrock", "wait 5");
            Assert.True(game.Logged("the tavern's cat sits on 'furniture_table_3' "));
            Vector3 at = At(game.Do("see GalroLin tavern cat"));
            // the top of the table at (0.9, 2, 1): 1.2 by 0.8 m, 0.78 m up
            Assert.Equal(2.78f, at.y, 2);
            // The table is 1.2 m wide centred on x 0.9, so its top spans x 0.3 to 1.5. It is 0.8 m
            // deep centred on z 1, so its top spans z 0.6 to 1.4.
            Assert.InRange(at.x, 0.3f, 1.5f);
            Assert.InRange(at.z, 0.6f, 1.4f);
            Assert.True(Purrs(game) > 0);
            Assert.Contains("Don't you go feeding that cat", game.Do("see GalroLin bartender's speech"));
            // Clicking her with empty hands gets a note and a meow, but no feeding.
            game.Do("click click her");
            Assert.True(game.Noted("She looks you over, and then at your empty hands."));
            Assert.Contains(game.Sounds, s => s.StartsWith("cat_meow"));

            // far off, the purr dies away; she goes on changing her poses
            game.Do("walk -4 2 3", "wait 1");
            // The purr count is taken after walking away, so any later rise would mean she purred
            // while the player was out of range.
            int purrs = Purrs(game);
            var poses = new HashSet<string>();
            // 160 waits of three seconds sample her poses over eight game minutes.
            for (int i = 0; i < 160; i++) { game.Do("wait 3"); poses.Add(State(game, "GalroLin tavern cat")); }
            Assert.Equal(purrs, Purrs(game));
            Assert.True(poses.Count >= 2, string.Join(",", poses));
            // xUnit's Subset checks that every pose seen is one of these four, not that all four
            // were seen.
            Assert.Subset(new HashSet<string> { "Sit", "Lie", "Curl", "Groom" }, poses);
        }

        [Fact]
        public void Job18_FedAtTheTavernSheFollowsYouAboard()
        {
            using var game = new Game();
            // Salted pork held at the tavern feeds her and makes her decide to follow the player.
            game.Do("ashore goldrock", "wait 3", "hold salted pork", "click click her");
            Assert.True(game.Noted("She eats it, and looks at you as if she has decided something."));
            game.Do("board Sloop", "wait 2");
            Assert.True(game.Noted("The ship's cat has followed you aboard the Sloop."));
            Assert.Contains("on the Sloop, shown", game.Do("see " + Her));
        }

        [Fact]
        public void Job19_UnderWaySheHuntsPouncesPlaysAndThenMakesForARoost()
        {
            // Setting the hunt to 20 percent before she arrives lets the test check her food gain
            // against that number.
            using var game = WithCat("set Cat: A hunt feeds her (percent) = 20");
            // Her belly is emptied and then topped up with salmon, and the rest is dropped so the
            // player's hands are empty. Fed is read only after this, so the later gain comes from
            // the hunt alone.
            game.Do("set Testing: Empty the cat belly now = true", "wait 1", "hold salmon", "click click her", "drop");
            float fed = Food;
            game.Do("sail 4");
            // The test waits for her to map the Sloop's decks before it forces a hunt.
            game.WaitFor("the cat has mapped the Sloop's decks");
            game.Do("set Testing: Send the cat hunting now = true", "wait 0.1");
            Assert.True(game.Logged("the cat goes hunting, by something at ship-local"));
            var seen = new List<string>();
            int roosts = game.Log.Count(l => l.Contains("makes for a roost"));
            // Waits in half-second steps, up to 60 steps or 30 seconds, until a new "makes for a
            // roost" line is logged, recording her state at each step.
            for (int i = 0; i < 60 && game.Log.Count(l => l.Contains("makes for a roost")) == roosts; i++) { game.Do("wait 0.5"); seen.Add(State(game, Her)); }
            // IndexOf returns the first occurrence or -1. The chain of comparisons therefore needs
            // all three states present, with Walk first, then Pounce, then Play.
            int walk = seen.IndexOf("Walk"), pounce = seen.IndexOf("Pounce"), play = seen.IndexOf("Play");
            Assert.True(walk >= 0 && walk < pounce && pounce < play, string.Join(",", seen));
            Assert.Contains("cat_play", game.Sounds);
            // Allows up to half a point below the 20 percent a hunt gives.
            Assert.InRange(Food - fed, 19.5f, 20f);

            // after the hunt, a roost: the bunk in the cabin (her one raised place too), or open deck (main or quarterdeck)
            string line = game.Log.Last(l => l.Contains("makes for a roost"));
            Vector3 roost = At(line), now = Vector3.zero;
            // Since && binds tighter than ||, the three accepted roosts are: y 1.5 with z below
            // -3.8 (the cabin bunk), y 1 with z above -1.95 (the main deck), or any spot at y 2.2
            // (the quarterdeck).
            Assert.True(roost.y == 1.5f && roost.z < -3.8f || roost.y == 1f && roost.z > -1.95f || roost.y == 2.2f, line);
            var rests = new[] { "Sit", "Lie", "Curl", "Groom", "Look" };
            string seenNow = "";
            // Waits up to 40 steps of two seconds until she is within 0.4 m of the roost and in a
            // resting pose. seenNow starts empty, and "" is not a rest, so the loop always runs at
            // least once.
            for (int i = 0; i < 40 && ((now - roost).magnitude >= 0.4f || !rests.Contains(seenNow.Split(", ").Last())); i++)
                { game.Do("wait 2"); seenNow = game.Do("see " + Her); now = At(seenNow); }
            Assert.True((now - roost).magnitude < 0.4f, seenNow + " for " + roost);
            Assert.Contains(seenNow.Split(", ").Last(), rests);
        }

        [Fact]
        public void Job20_HerBoardPettingAndFeedingAboard()
        {
            using var game = WithCat();
            game.Do("click click her");
            // Clicking her aboard opens her board, which shows her food plate.
            Assert.Contains("shown", game.Do("see her food"));
            Assert.Contains("Food 100%", game.Do("look plate"));
            game.Do("click pet plate", "wait 1");
            Assert.True(game.Noted("The ship's cat purrs."));
            Assert.True(Purrs(game) > 0);
            // Four metres off, both the click on her and the pet button are out of reach.
            game.Do("walk 0 1 4", "click click her", "click pet plate");
            Assert.True(game.Noted("Get closer to pet her."));
            // Emptying her first makes room, so the bread is eaten rather than refused as she
            // would be when full.
            game.Do("set Testing: Empty the cat belly now = true", "wait 1", "hold bread", "click click her");
            Assert.True(Food > 0f);
            Assert.True(game.Noted("She eats it up.\nFood "));
        }

        // How much of a food's spoiling (the Sloop's pork unless named), against its spoiling uncut, over the seconds.
        static float SpoiledShare(Game g, int seconds, string name = "salted pork")
        {
            // First throws if no ShipItem has this name.
            ShipItem item = Object.FindObjectsOfType<ShipItem>().First(i => i.name == name);
            FoodState food = item.GetComponent<FoodState>();
            BowlItem bowl = item.GetComponent<BowlItem>();
            // Plain food reports spoil through FoodState. A bowl has no FoodState and reports it
            // through BowlItem.
            float Spoiled() => food != null ? food.spoiled : bowl.spoil;
            float s0 = Spoiled(), t0 = Sun.sun.localTime;
            g.Do("wait " + seconds);
            // Divides the spoil gained by the spoil an uncut item would gain over the same game
            // time, taking localTime as hours, as the 24 per day implies. For example, with 2
            // spoil days and 3 hours passed, the uncut gain is 3 / 48 = 0.0625. A measured gain of
            // 0.0375 then gives 0.6, which is a 40 % cut.
            return (Spoiled() - s0) / ((Sun.sun.localTime - t0) / (24f * (food != null ? food.spoilDays : bowl.spoilDays)));
        }

        [Fact]
        public void Job21_HerFoodFallsAndTheShipsFoodSpoilsSlower()
        {
            // A belly that lasts 0.05 game days, or 1.2 game hours, makes her food fall fast
            // enough to measure within seconds.
            using var game = WithCat("set Cat: A full belly lasts (game days) = 0.05");
            game.Do("wait 10");
            Assert.InRange(Food, 90f, 95f);    // 100 % in 1.2 game hours: 0.69 % a second
            game.Do("set Testing: Empty the cat belly now = true", "wait 1");
            Assert.Equal(0f, Food);
            // Back at 14 days her belly barely falls, so she stays fed while the spoiling is
            // measured after the salmon.
            game.Do("set Cat: A full belly lasts (game days) = 14", "hold salmon", "click click her", "wait 6");
            Assert.InRange(SpoiledShare(game, 60), 0.55f, 0.65f);    // SpoilCut 40 %
        }

        [Fact]
        public void ABowlDroppedOnHerDeckAndFoodLeftInHerHouseSpoilSlowerToo()
        {
            // Boarding before the cat is given puts the player on the Sloop when she arrives.
            using var game = WithCat("board Sloop");
            game.Do("hold bowl of stew", "drop", "wait 6");
            Assert.InRange(SpoiledShare(game, 30, "bowl of stew"), 0.55f, 0.65f);
            // The key LeftAlt+H calls her into the house, and the bread is dropped there. Bread in
            // her home is meant to spoil at the same 40 % cut.
            game.Do("house", "key LeftAlt+H", "wait 2", "hold bread", "drop", "wait 6");
            Assert.InRange(SpoiledShare(game, 30, "bread"), 0.55f, 0.65f);
        }

        [Fact]
        public void Job22_SheMovesWithYouAndGoesDownWithHerShip()
        {
            using var game = WithCat();
            // Asking for a second cat is refused, and the note names the ship she is on.
            game.Do("set Testing: Give me a cat now = true", "wait 1");
            Assert.True(game.Noted("You have a cat already - she is aboard the Sloop."));
            game.Do("board Ketch", "wait 2");
            Assert.True(game.Noted("The ship's cat has come across to the Ketch."));
            // Calling her in a house makes it her home as well.
            game.Do("house", "key LeftAlt+H", "wait 2");
            Assert.True(game.Noted("This house is The ship's cat's home too."));
            game.Do("board Sloop", "key LeftAlt+H", "wait 2");
            Assert.True(game.Noted("The ship's cat is aboard the Sloop now."));
            game.Do("sink", "wait 2");
            Assert.True(game.Noted("The ship's cat went down with the Sloop."));
            // After the sinking she is hidden. The refloat below brings her back aboard the Sloop,
            // shown again.
            Assert.Contains("hidden", game.Do("see " + Her));
            game.Do("refloat", "wait 2");
            Assert.Contains("on the Sloop, shown", game.Do("see " + Her));
        }

        [Fact]
        public void TheTavernRefusesWhatIsNotYoursFeedsOnceAndTheBartenderToldYouSo()
        {
            using var game = new Game();
            // Forcing a hunt with no cat only gives a note.
            game.Do("set Testing: Send the cat hunting now = true", "wait 1");
            Assert.True(game.Noted("You have no cat."));
            // Unpaid food is refused before any feeding happens.
            game.Do("ashore goldrock", "wait 3", "hold salted pork unpaid", "click click her");
            Assert.True(game.Noted("That is not yours to give her."));
            // The second bread, given after the first was eaten, gets the "has eaten" note instead
            // of a second feeding.
            game.Do("hold bread", "click click her", "hold bread", "click click her", "wait 1");
            Assert.True(game.Noted("She has eaten, and will follow you when you go aboard your ship."));
            Assert.Contains("I told you.", game.Do("see GalroLin bartender's speech"));
            // Once she has followed the player aboard, the tavern no longer has a cat to "see".
            game.Do("board Sloop", "wait 2", "ashore goldrock", "wait 2");
            Assert.Contains("nothing called", game.Do("see GalroLin tavern cat"));
        }

        [Fact]
        public void AboardSheRefusesWhatSheMayNotHaveAndStarvingSheCurlsAndTheRatsAreBack()
        {
            using var game = WithCat();
            // A full cat refuses food.
            game.Do("hold bread", "click click her");
            Assert.True(game.Noted("She is full, and turns away."));
            game.Do("set Testing: Empty the cat belly now = true", "wait 1");
            Assert.Contains("starving - hold food and click her", game.Do("look click her"));
            Assert.Equal("Curl", State(game, Her));
            // While she is starving, the ship's food spoils at its uncut rate, with a share of
            // about 1.
            Assert.InRange(SpoiledShare(game, 30), 0.95f, 1.05f);
            // Each pair gives an item to hold and the note expected when she is offered it.
            foreach (var (item, says) in new[] {
                ("salted pork cargo", "That is cargo: it is promised elsewhere."),
                ("salted pork spoiled", "Even she will not touch that."),
                ("bread raw", "She sniffs it and turns away: it wants cooking."),
                ("crate", "She sniffs it and turns away. She wants something to eat.") })
            {
                game.Do("hold " + item, "click click her");
                Assert.True(game.Noted(says), says);
            }
            game.Do("hold salmon", "click click her");
            Assert.True(game.Logged("She is up again."));
            // With feeding switched off, she turns food away because the rats feed her.
            game.Do("set Cat: She needs feeding = false", "hold bread", "click click her");
            Assert.True(game.Noted("She keeps herself on the ship's rats, and turns away."));
        }

        [Fact]
        public void RoughSeasSendHerToANookAndAStormBelowToHunker()
        {
            using var game = WithCat();
            game.WaitFor("the cat has mapped the Sloop's decks");
            // A roll of 18 is enough to send her to a cranny, where she crouches.
            game.Do("roll 18", "wait 20");
            Assert.True(game.Logged("rough seas: the cat makes for a cranny at"));
            Assert.Equal("Crouch", State(game, Her));
            Assert.Contains("hiding from the sea", game.Do("look click her"));
            // A storm with a harder roll moves her from the cranny to ride it out in the cabin.
            game.Do("weather storm 0.9", "roll 25", "wait 8");
            Assert.True(game.Logged("the cat is riding out the storm at ship-local"));
            Vector3 at = At(game.Do("see " + Her));
            Assert.True(at.z < -1.95f && at.y < 1.5f, at.ToString());    // in the cabin, under the quarterdeck
            Assert.Equal("Hunker", State(game, Her));
            game.Do("click click her");
            Assert.True(game.Noted("She will not come out until the storm passes."));
            // After calm returns, 35 seconds is long enough for her to leave the Hunker pose.
            game.Do("weather clear 0", "roll 0", "wait 35");
            Assert.NotEqual("Hunker", State(game, Her));
        }

        [Fact]
        public void ByNightSheCurlsUpOrLiesAndIsNeverCaughtByAHuntAtAnchor()
        {
            // Hour 23 sets the clock to night before she arrives.
            using var game = WithCat("hour 23");
            var poses = new HashSet<string>();
            // 100 waits of five seconds sample her night poses.
            for (int i = 0; i < 100; i++) { game.Do("wait 5"); poses.Add(State(game, Her)); }
            Assert.Contains("Curl", poses);
            Assert.Empty(poses.Intersect(new[] { "Sit", "Groom", "Look" }));
            // WithCat never sets sail, so the ship stays at anchor for this whole test.
            Assert.False(game.Logged("the cat goes hunting"));
        }
    }
}
