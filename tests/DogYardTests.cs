/*
 * Drives the kennel-yard scenes through the player's typed lines and checks the log, the notes and
 * the live objects. The first tests cover the keeper's day and night: his speech bubble, the board
 * sale and its refusals. Later tests cover the testing switch that gives a free dog, repainting
 * her coat, the foods she takes or refuses, her food falling with game time, and her growing
 * through the age stages. Each test builds a fresh game in a using block, so the game's listeners
 * come off when the test ends.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>The kennel yard on Bone Isle, buying the dog, and her coat, food, hunger and growing up.</summary>
    public class DogYardTests
    {
        private const string Away = "walk 471.9 28.4 433";   // near the keeper, with your back to him
        private const string Dog = "GalroLin shepherd";
        private const string GiveDog = "set Testing: Give me a shepherd now = true";

        /// <summary>
        /// Counts the matching notes instead of asking whether any matches, for tests where a
        /// repeated message must appear an exact number of times.
        /// </summary>
        private static int Count(Game game, string words) => game.Notes.Count(n => n.Contains(words));

        /// <summary>
        /// Reads her size as the x of the local scale on the first Animator below her, inactive
        /// ones included, so it works whichever model is showing.
        /// </summary>
        private static float SizeOnDeck(Game game) => game.Plugin.Dog.GetComponentInChildren<Animator>(true).transform.localScale.x;

        [Fact]
        public void TheYardGoesUpWithKeeperKennelHutPupAndHisSpeech()
        {
            using (var game = new Game())
            {
                game.Do("ashore bone", "wait 6");   // the breeder's 3 s tick sees the scene, and builds on the next
                Assert.True(game.Logged("the keeper is a copy of 'shopkeeper'"));
                Assert.True(game.Logged("the keeper's foot path painted"));
                Assert.True(game.Logged("the keeper of the Bone Isle light stands at"));
                // His position is given in island-local coordinates; the puppy's height check
                // below uses the same 28.38 to show she stands on his ground.
                Assert.Contains("island-local (471.40, 28.38, 429.50) on Bone Isle, shown", game.Do("see GalroLin breeder (man)"));
                Assert.Contains("hidden", game.Do("see shopkeeper"));   // the ghost keeps the tower by night only
                Assert.Contains("on Bone Isle, shown", game.Do("see GalroLin kennel"));
                Assert.Contains("on Bone Isle, shown", game.Do("see GalroLin keeper's hut"));
                string pup = game.Do("see GalroLin breeder's shepherd");
                Assert.Contains("28.38", pup);
                Assert.Contains("shown, Guard", pup);

                // Near him, his bubble shows his lines in turn.
                Assert.Contains("These are Aestrin Shepherds.", game.Do("see bubble"));
                // 7.2 s is long enough for the bubble to move on from his first line to his
                // second.
                game.Do("wait 7.2");
                Assert.Contains("She starts as a puppy, grows a", game.Do("see bubble"));

                // By night, once you look away, he goes home (the ghost keeps the tower), and his bubble goes quiet.
                game.Do("hour 22", "wait 2");
                // At 22 o'clock he is still shown while he is in view; he only goes once you look
                // away.
                Assert.Contains("shown, in view", game.Do("see GalroLin breeder (man)"));
                game.Do(Away, "wait 2");
                Assert.Contains("hidden", game.Do("see GalroLin breeder (man)"));
                Assert.Contains("hidden", game.Do("see bubble"));
                Assert.Contains("shown", game.Do("see shopkeeper"));
                Assert.Contains("has gone home for the night", game.Do("look board"));
                // At 10 in the morning he and his bubble come back without any other step.
                game.Do("hour 10", "wait 1");
                Assert.Contains("shown", game.Do("see GalroLin breeder (man)"));
                Assert.Contains("shown", game.Do("see bubble"));
            }
        }

        /// <summary>
        /// The price starts at 400 and the purse at 1000, so a sale leaves 600: the look, the first
        /// click's offer and the second click's payment are checked in that order.
        /// </summary>
        [Fact]
        public void BuyingHerPays400AndPutsHerOnTheSloopBesideYou()
        {
            using (var game = new Game())
            {
                game.Do("ashore bone", "wait 6");
                string look = game.Do("look board");
                Assert.Contains("400 Crowns", look);
                Assert.Contains("click twice to buy", look);
                game.Do("click board");
                Assert.True(game.Noted("An Aestrin Shepherd puppy, 400 Crowns.\nClick again to buy her."));
                Assert.Contains("your Crowns 1000 -> 600", game.Do("click board"));
                Assert.True(game.Noted("The puppy is yours."));
                // Slot 2 of the currency array is the Crowns purse, which the board reported going
                // from 1000 to 600.
                Assert.Equal(600, PlayerGold.currency[2]);

                game.Do("board Sloop", "wait 3");
                Assert.Contains("on the Sloop, shown", game.Do("see " + Dog));
                // Her position is turned into the Sloop's walk-collider space before it is
                // compared with the player's feet; between 0.3 and 2 m means she is beside you,
                // not on top of you and not far off.
                Vector3 her = World.Sloop.walkCol.InverseTransformPoint(game.Plugin.Dog.transform.position);
                Assert.InRange(Vector3.Distance(her, Player.Feet), 0.3f, 2f);
            }
        }

        [Fact]
        public void TheKeeperRefusesWithoutTheCrownsByNightWithOneAboardAndAfter8s()
        {
            using (var game = new Game())
            {
                // At 22 o'clock, with your back turned so that he leaves, a click on the board
                // gets the night refusal instead of an offer.
                game.Do("ashore bone", "wait 6", "hour 22", Away, "wait 1", "click board");
                Assert.True(game.Noted("The keeper has gone home for the night. Come back after 7 in the morning."));

                // With the price set to 1001 against a purse of 1000, the first click makes an
                // offer and the second fails for want of Crowns.
                game.Do("hour 7", "wait 1", "set Breeder: Price in Aestrin Crowns = 1001", "click board", "click board");
                Assert.True(game.Noted("Not enough Crowns."));
                // The offer lasts 8 s: after 8.5 s the second click makes a new offer instead of
                // buying.
                game.Do("set Breeder: Price in Aestrin Crowns = 1000", "click board", "wait 8.5", "click board");
                // Three offers in all: one from the refused pair, one before the wait and one
                // after it. No dog exists yet.
                Assert.Equal(3, Count(game, "Click again to buy her."));
                Assert.Null(game.Plugin.Dog);

                // This click falls within 8 s of the last offer, so it buys her for the whole 1000
                // and the purse goes to 0.
                game.Do("click board");
                Assert.Equal(0, PlayerGold.currency[2]);
                game.Do("click board");
                Assert.True(game.Noted("You have a shepherd already - she is aboard the Sloop."));
                Assert.Contains("(you have one aboard)", game.Do("look board"));
            }
        }

        [Fact]
        public void WithNoShipOfYoursThereIsNoSale()
        {
            using (var game = new Game())
            {
                // Both of your ships are gone, so each board click is turned away, which gives two
                // notes. The testing switch also finds no ship, logs why, and gives no dog.
                game.Do("ashore bone", "lose Sloop", "lose Ketch", "wait 6", "click board", "click board", GiveDog, "wait 0.1");
                Assert.Equal(2, Count(game, "You need a ship of your own"));
                Assert.True(game.Noted("no ship of yours found to put her on."));
                Assert.Null(game.Plugin.Dog);
                Assert.Equal(1000, PlayerGold.currency[2]);
            }
        }

        /// <summary>
        /// The testing switch costs nothing and turns itself back off, which is why setting it a
        /// second time triggers it again and meets the one-dog rule.
        /// </summary>
        [Fact]
        public void GiveMeAShepherdNowPutsOneAboardFreeAndSwitchesOff()
        {
            using (var game = new Game())
            {
                game.Do(GiveDog, "wait 3");
                Assert.True(game.Noted("A shepherd is aboard (testing)."));
                Assert.False(game.Plugin.GiveDogNow.Value);
                Assert.Equal(1000, PlayerGold.currency[2]);
                Assert.Contains("on the Sloop, shown", game.Do("see " + Dog));
                game.Do(GiveDog, "wait 0.1");
                Assert.True(game.Noted("You have a shepherd already - she is aboard the Sloop."));
            }
        }

        [Fact]
        public void ChangingTheCoatColourRepaintsTheCoat()
        {
            using (var game = new Game())
            {
                // FF8000FF is the RGBA for the colour 255, 128, 0.
                game.Do(GiveDog, "wait 1", "set Coat colours: Coat = FF8000FF", "wait 1");
                // The grown prefab's texture and the live dog's texture are both checked, so a dog
                // made later and the dog already aboard both wear the new coat.
                var grown = (Texture2D)game.Plugin.Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.mainTexture;
                var hers = (Texture2D)game.Plugin.Dog.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.mainTexture;
                foreach (Texture2D coat in new[] { grown, hers })
                {
                    // Only red, green and blue are compared; alpha is left out.
                    Assert.All(coat.GetPixels32(), p => Assert.Equal((255, 128, 0), (p.r, p.g, p.b)));
                }
            }
        }

        [Fact]
        public void FeedingHerMeatBreadAndStew()
        {
            using (var game = new Game())
            {
                // Her belly is emptied first so each gain can be read from zero: pork brings her
                // to 60%.
                game.Do(GiveDog, "wait 1", "set Testing: Empty her belly now = true", "wait 1", "hold salted pork", "click click her", "wait 0.1");
                Assert.True(game.Noted("She wolfs it down.\nFood 60%"));
                // The pork is used up, so the hand holds nothing after feeding.
                Assert.Null(World.Hand.GetHeldItem());
                // Bread adds 20 points, from 60% to 80%.
                game.Do("hold bread", "click click her");
                Assert.True(game.Noted("She eats it up.\nFood 80%"));
                game.Do("hold bowl of stew", "click click her");
                Assert.True(game.Noted("She licks it clean."));
                // Stew from 80% ends at 100, within a tolerance of one decimal place.
                Assert.Equal(100f, game.Plugin.Food, 1);
            }
        }

        [Fact]
        public void SheRefusesWhatIsNotYoursCargoSpoiledRawNotFoodAndWhenFull()
        {
            using (var game = new Game())
            {
                game.Do(GiveDog, "wait 1", "set Testing: Empty her belly now = true", "wait 1");
                string[] refused =
                {
                    "salted pork unpaid", "That is not yours to give her.",
                    "salted pork cargo", "That is cargo: it is promised elsewhere.",
                    "salted pork spoiled", "Even she will not touch that.",
                    "bowl of stew spoiled", "Even she will not touch that.",
                    "bread raw", "She sniffs it and turns away: it wants cooking.",
                    "crate", "She sniffs it and turns away. Bowls, mugs of soup and cooked food will do."
                };
                // The list holds pairs, the item then the note it should give, so the loop steps
                // by two.
                for (int i = 0; i < refused.Length; i += 2)
                {
                    int before = game.Notes.Count;
                    game.Do("hold " + refused[i], "click click her");
                    // Each refusal must be the newest note and the only one added, and after all
                    // of them her food is still 0.
                    Assert.Equal(refused[i + 1], game.Notes.Last());
                    Assert.Equal(before + 1, game.Notes.Count);
                }
                Assert.Equal(0f, game.Plugin.Food);

                // Raw meat she takes, at half; then, at 97% or more, nothing.
                game.Do("hold salted pork raw", "click click her");
                // Raw pork gives half of cooked pork's 60, so 30%.
                Assert.True(game.Noted("She wolfs it down.\nFood 30%"));
                // 96.9 is under the 97 limit, so cheese is still taken, and the result stops at
                // 100%.
                game.Plugin.Food = 96.9f;
                game.Do("hold cheese", "click click her");
                Assert.True(game.Noted("She eats it up.\nFood 100%"));
                game.Plugin.Food = 97f;
                game.Do("hold salmon", "click click her");
                Assert.Equal("She is full, and turns away.", game.Notes.Last());
            }
        }

        [Fact]
        public void HerFoodFallsWithGameTimeAndStarvingSheSleepsAndRefuses()
        {
            using (var game = new Game())
            {
                // A belly of 0.05 days (the least she takes): 100% in 1.2 game hours, 0.1 of an hour in 12 s.
                game.Do(GiveDog, "wait 1", "set Food: A full belly lasts (game days) = 0.05", "wait 12", "click click her");
                Assert.InRange(game.Plugin.Food, 91.5f, 91.8f);
                Assert.Contains("at heel, food 92%", game.Do("look " + Dog));
                Assert.Equal("look: Food 92%: hold food and click her to feed her", game.Do("look food"));

                // 135 s more is 1.125 game hours, about 94 points, which is more than she has
                // left, so her food stops at 0 and does not go below it.
                game.Do("wait 135");
                Assert.Equal(0f, game.Plugin.Food);
                Assert.Contains("starving - hold food and click her, food 0%", game.Do("look " + Dog));
                Assert.Contains(", Sleep", game.Do("see " + Dog));
                game.Do("click click her", "click command Stay");
                Assert.True(game.Noted("She is too hungry to mind you. Feed her."));
                // Her command stays Heel, because the Stay order was turned down.
                Assert.Equal(Command.Heel, game.Plugin.Dog.Cmd);
                game.Do("click click her", "click pet");
                Assert.True(game.Noted("She is too hungry to care. Feed her."));

                // With feeding switched off, she refuses the pork, her food stays at 0, and she
                // still wakes from her starving sleep.
                game.Do("set Food: She needs feeding = false", "hold salted pork", "click click her");
                Assert.True(game.Noted("She needs no feeding."));
                Assert.Equal(0f, game.Plugin.Food);
                game.Do("drop", "wait 3");
                Assert.DoesNotContain(", Sleep", game.Do("see " + Dog));
                // With feeding off, her look line ends at "at heel" with no food figure after it.
                Assert.Contains("at heel\n", game.Do("look " + Dog));
            }
        }

        [Fact]
        public void FedWhenStarvingSheIsUpAgain()
        {
            using (var game = new Game())
            {
                game.Do(GiveDog, "wait 1", "set Testing: Empty her belly now = true", "wait 3");
                Assert.True(game.Noted("Her belly is empty (testing)."));
                Assert.Contains(", Sleep", game.Do("see " + Dog));
                // Bread lifts her from 0 to 20%, which is enough to wake her. A Stay order given
                // afterwards is obeyed.
                game.Do("hold bread", "click click her", "drop", "wait 3", "click click her", "click command Stay");
                Assert.True(game.Logged("food now 20%. She is up again."));
                Assert.DoesNotContain(", Sleep", game.Do("see " + Dog));
                Assert.Equal(Command.Stay, game.Plugin.Dog.Cmd);
            }
        }

        [Fact]
        public void SheGrowsUpFromThePuppyModelToFullSize()
        {
            using (var game = new Game())
            {
                // A new dog starts on the puppy model at 0.45 of the full 1.18 size.
                game.Do(GiveDog, "wait 1");
                Assert.True(game.Plugin.Dog.OnPuppyModel);
                Assert.Equal(1.18f * 0.45f, SizeOnDeck(game), 3);
                // After 40 days she is a young pup; after 65 she has left the puppy model for 0.75
                // of full size; after 95, past the 92-day year, she is at full 1.18.
                game.Do("day 40", "wait 1");
                Assert.True(game.Noted("Your shepherd has grown: a young pup now."));
                game.Do("day 25", "wait 1");   // 65 days of a 92-day year, she out of your sight beside you
                Assert.True(game.Noted("Your shepherd has shot up: no puppy any more."));
                Assert.False(game.Plugin.Dog.OnPuppyModel);
                Assert.Equal(1.18f * 0.75f, SizeOnDeck(game), 3);
                game.Do("day 30", "wait 30");
                Assert.True(game.Noted("Your shepherd is full grown."));
                Assert.Equal(1.18f, SizeOnDeck(game), 3);
            }
        }

        [Fact]
        public void TheModelChangesOutOfSightUnlessHerAgeIsPretended_AndHerStepsGoByHerAge()
        {
            using (var game = new Game())
            {
                // She is told to Stay and you walk to a point from which she is in sight.
                game.Do(GiveDog, "wait 1", "click click her", "click command Stay", "walk 0.3 1 3", "walk 0.3 1 2.5", "wait 1");
                Assert.True(game.Plugin.Dog.InSight);
                // At 63 days the grown model is due, but it is not put on while she is in sight;
                // walking away lets it change.
                game.Do("day 63", "wait 2");
                Assert.True(game.Plugin.Dog.OnPuppyModel);
                game.Do("walk 0.3 1 4", "wait 1");
                Assert.False(game.Plugin.Dog.OnPuppyModel);

                // A pretended age of 40 changes her back to the puppy model even while she is in
                // sight.
                game.Do("walk 0.3 1 2.5", "set Testing: Pretend age (game days) = 40", "wait 1");
                Assert.True(game.Plugin.Dog.InSight);
                Assert.True(game.Plugin.Dog.OnPuppyModel);

                // Each age in the list is the first day of a stage, from a puppy at 20 up to grown
                // at 92, and each is checked against the words her look line shows.
                foreach (var (age, words) in new[] { (20, "a puppy\n"), (21, "a young pup\n"), (41, "a big pup\n"), (61, "half grown\n"), (69, "nearly grown\n"), (92, "Your shepherd\n") })
                {
                    game.Do("set Testing: Pretend age (game days) = " + age, "wait 0.1");
                    Assert.Contains(words, game.Do("look " + Dog));
                }
            }
        }
    }
}
