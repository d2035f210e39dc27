/*
 * These tests drive a simulated game through text commands passed to Game.Do, then check the
 * notes, log lines, sounds and returned text it collects. They also check the bird held by
 * BirdKeeper.Instance and the perches BirdPerches finds on a ship. The helpers build "set
 * Testing:" and "set Bird:" setting commands, bring a bird aboard out at sea, pin a visit's
 * length, count landings in the log and run a perch search to its end. Each fact walks one
 * behaviour of the booby from setup to outcome: a visit, the chance roll, begging and taming, food
 * rules, fishing, changing ships, hunger, weather poses, the testing switches, her tries and the
 * Sloop's perch layout.
 */
using System.Collections;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests;

/// <summary>The booby (jobs 23 to 27) and her look over a ship (BirdPerches), aboard the world's Sloop.</summary>
public class BirdTests
{
    /// <summary>
    /// A property, so BirdKeeper.Instance is read again on every use instead of being held from an
    /// earlier moment.
    /// </summary>
    private static BirdKeeper Keeper => BirdKeeper.Instance;

    /// <summary>
    /// A null switch value becomes true, so T("Bring the bird now") gives "set Testing: Bring the
    /// bird now = True", and T(key, false) gives "... = False".
    /// </summary>
    private static string T(string key, object on = null) => "set Testing: " + key + " = " + (on ?? true);
    /// <summary>
    /// B(Chance, 100) gives "set Bird: Chance a minute that she comes (percent) = 100"; the value
    /// goes in through its ToString, so a bool reads True or False.
    /// </summary>
    private static string B(string key, object value) => "set Bird: " + key + " = " + value;
    /// <summary>
    /// The note expected when a visit starts, the commands that look at and click the bird, a query
    /// of her state, and the key of the per-minute chance setting.
    /// </summary>
    private const string Coming = "A booby is coming in from astern.", Look = "look look at her", Click = "click look at her",
        See = "see GalroLin booby", Chance = "Chance a minute that she comes (percent)";

    // Out at sea, far enough that a bird of yours does not sense land, and one that has come aboard and sat down.
    private static Game AtSeaWithABird(bool tame)
    {
        Game game = new Game();
        // Sea 20 is taken as far enough out that she does not sense land; the wait gives her time
        // to arrive and perch, and the assert fails the setup early if she has not.
        game.Do("sea 20", T(tame ? "Tame the bird now" : "Bring the bird now"), "wait 40");
        Assert.True(Keeper.Bird != null && Keeper.Bird.IsPerched);
        return game;
    }

    /// <summary>
    /// Giving the shortest and longest visit the same minutes fixes the visit's length for the
    /// test.
    /// </summary>
    private static string Visit(Game game, int minutes) => game.Do(B("A visit lasts at least (minutes)", minutes), B("A visit lasts at most (minutes)", minutes));
    /// <summary>
    /// A strict test: with the default 0.05, Near(1.04f, 1.08f) is true and Near(1.14f, 1.08f) is
    /// false.
    /// </summary>
    private static bool Near(float a, float b, float by = 0.05f) => Mathf.Abs(a - b) < by;
    private static Color Colour(GameObject m) => m.GetComponent<Renderer>().material.color;

    /// <summary>
    /// Each log line counts at most once, even when it matches several of the given places.
    /// </summary>
    private static int Landings(Game game, params string[] on) =>
        game.Log.Count(l => on.Any(p => l.Contains("she lands on " + p)));

    /// <summary>
    /// Find is stepped with MoveNext until it ends and its yielded values are ignored, so the
    /// perches are read at once without the game's scheduler.
    /// </summary>
    private static BirdPerches Read(BoatRefs boat, bool onYards)
    {
        BirdPerches found = new BirdPerches(boat, onYards);
        IEnumerator e = found.Find();
        while (e.MoveNext()) { }
        return found;
    }

    /// <summary>
    /// With the chance at 100 and a two-minute visit, she must show up astern and land by you at
    /// least three times on rails or deck, twice higher up, then leave.
    /// </summary>
    [Fact]
    public void AVisitComesInFromAsternSitsByYouThreeTimesAndEnds()
    {
        using (Game game = new Game())
        {
            game.Do(B(Chance, 100));
            Visit(game, 2);
            game.Do("sea 10", "sail 5");
            // Steps one wait at a time so the loop stops as soon as the visit note appears, with
            // at most 90 steps.
            for (int s = 0; s < 90 && !game.Noted(Coming); s++) game.Do("wait 1");
            Assert.True(game.Noted(Coming));
            // Measured in the ship model's space, where the perch test below has forward as +z, so
            // z below -100 puts her well astern.
            Vector3 from = World.Sloop.boatModel.InverseTransformPoint(Keeper.Bird.Root.position);
            Assert.True(from.z < -100f, "she starts astern, at " + from);
            game.Do("wait 240");
            Assert.True(game.Logged("a wild booby has landed by you (the "));
            Assert.True(Landings(game, "the port rail", "the starboard rail", "the deck") >= 3);
            Assert.True(Landings(game, "the top of", "the bow", "the port end", "the starboard end") >= 2);
            Assert.True(game.Noted("The booby flies off through the rigging. She may try you again."));
        }
    }

    /// <summary>
    /// Each failed condition is read back from her logged readings while the chance stays at 100.
    /// </summary>
    [Fact]
    public void TheRollWantsOpenWarmFairWaterAndAMinuteUnderWay()
    {
        using (Game game = new Game())
        {
            game.Do(B(Chance, 100), T("Log her readings", true));
            game.Do("sail 5", "wait 65");   // off Bone Isle
            Assert.True(game.Logged("from land, latitude") && game.Logged(", not open water."));
            game.Do("sea 10");
            // Moving her waters 5 degrees south of Oasis makes the spot not warm; the value is set
            // back to 2 before the weather check.
            game.Do(B("Her waters reach north of Oasis by (degrees)", -5));
            game.Do("wait 60");
            Assert.True(game.Logged(", not warm."));
            game.Do(B("Her waters reach north of Oasis by (degrees)", 2));
            game.Do("weather storm 0.9", "wait 60");
            Assert.True(game.Logged(", foul weather."));
            game.Do("weather clear", "sail 2");
            // The readings are counted after "sail 2", and the count must not change over the next
            // 70, so no roll is logged in that stretch.
            int readings = game.Log.Count(l => l.Contains("the bird's chance"));
            game.Do("wait 70");
            Assert.Equal(readings, game.Log.Count(l => l.Contains("the bird's chance")));
            game.Do("sail 5", "wait 50");
            // No visit within 50 after making sail, but one by 20 later, so the roll only starts
            // after a stretch under way.
            Assert.False(game.Noted(Coming));
            game.Do("wait 20");
            Assert.True(game.Noted(Coming));
        }
    }

    [Fact]
    public void ClickedSheLooksAtYourHandsAndFishTamesHer()
    {
        using (Game game = AtSeaWithABird(false))
        {
            Assert.True(game.Noted(Coming));
            Assert.Contains("A wild booby", game.Do(Look));
            // She begs unless she is in the middle of a pose.
            for (int i = 0; i < 5 && !game.Sounds.Contains("bird_brown"); i++) game.Do(Click, "wait 3");
            // Begging shows both as a note and as the bird_brown sound.
            Assert.True(game.Noted("She looks you over, and then at your empty hands."));
            Assert.Contains("bird_brown", game.Sounds);
            // Bread is refused with a hint, so only fish or meat can tame her.
            game.Do("hold bread", Click);
            Assert.True(game.Noted("She turns her bill away. She wants fish or meat."));
            game.Do("hold salmon", Click, "wait 2");
            Assert.True(game.Noted("The booby has stayed."));
            // Once tamed, a click shows a Food readout, which the see command reports as shown.
            Assert.Contains("at home on your ship", game.Do(Look));
            game.Do(Click);
            Assert.Contains("shown, text \"Food\"", game.Do("see her food"));
        }
    }

    [Fact]
    public void SheRefusesWhatIsNotHersToTakeAndEatsWhenTamed()
    {
        using (Game game = AtSeaWithABird(false))
        {
            // Pairs of held item and the note expected when it is offered, read two at a time
            // below.
            string[] refusals =
            {
                "cheese", "She turns her bill away.", "salmon unpaid", "That is not yours to give her.",
                "salmon cargo", "That is cargo: it is promised elsewhere.", "salmon spoiled", "Even she will not touch that."
            };
            for (int i = 0; i < refusals.Length; i += 2)
            {
                game.Do("hold " + refusals[i], Click);
                Assert.True(game.Noted(refusals[i + 1]), refusals[i]);
            }
            // None of the refused offers may tame her.
            Assert.False(Keeper.Tamed);
            // Tamed by switch, she is taken as full, so pork is refused until the belly is
            // emptied.
            game.Do(T("Tame the bird now"), "wait 1", "hold salted pork", Click);
            Assert.True(game.Noted("She is full, and turns away."));
            game.Do(T("Empty the bird belly now"), "wait 1", Click);
            // The held pork is offered again; one piece from an empty belly must read Food 60%.
            Assert.True(game.Noted("She swallows it whole.\nFood 60%"));
        }
    }

    [Fact]
    public void ATamedBirdBringsYouAFishAndDivesForHerself()
    {
        using (Game game = AtSeaWithABird(true))
        {
            // Under way, the fishing switch must end with a salmon dropped on the Sloop within 60.
            game.Do("sail 5", T("Send the bird fishing now"), "wait 60");
            Assert.True(game.Logged("the booby drops a salmon on the Sloop's deck."));
            // Single fails unless exactly one food item named "salmon(Clone)" exists, so this also
            // proves only one fish was dropped.
            ShipItem fish = Object.FindObjectsOfType<ShipItemFood>().Single(f => f.name == "salmon(Clone)");
            // The dropped fish must already be marked sold, unlike the unpaid salmon she refuses.
            Assert.True(fish.sold);
            Assert.Equal(World.Sloop.transform, fish.currentActualBoat);
            Vector3 at = World.Sloop.boatModel.InverseTransformPoint(fish.transform.position);
            // Within the beam and at one of the two deck heights in the model's space.
            Assert.True(Mathf.Abs(at.x) < 1.4f && (Near(at.y, 1.08f) || Near(at.y, 2.28f)), "on deck at " + at);
            // Kept over 0.5 from the crate's spot at (-0.8, 2.9) on the deck plane.
            Assert.True(Vector2.Distance(new Vector2(at.x, at.z), new Vector2(-0.8f, 2.9f)) > 0.5f, "not on the crate");
            game.Do(T("Empty the bird belly now"), T("Send the bird diving for herself now"), "wait 60");
            // After emptying her belly, diving for herself must leave her food above zero.
            Assert.True(Keeper.Food > 0f);
        }
    }

    [Fact]
    public void ATamedBirdMovesToYourOtherShipAndFliesOffInTheShipyardOrWhenSwitchedOff()
    {
        using (Game game = AtSeaWithABird(true))
        {
            // Boarding the Ketch makes her look it over and move there.
            game.Do("board Ketch", "wait 50");
            Assert.True(game.Logged("the bird has looked over the Ketch"));
            Assert.Contains("on the Ketch", game.Do(See));
            // The shipyard sends her off, and by 100 later the keeper holds no bird, yet she
            // returns once the ship is out.
            game.Do("shipyard", "wait 5");
            Assert.True(game.Logged("the Ketch is in the shipyard: the booby flies off"));
            game.Do("wait 100");
            Assert.Null(Keeper.Bird);
            game.Do("shipyard done", "wait 40");
            Assert.Contains("on the Ketch", game.Do(See));
            // Switched off, she flies off but stays yours, and comes back once switched on.
            game.Do(B("A wild booby may come aboard", false), "wait 100");
            Assert.True(Keeper.Bird == null && Keeper.Tamed);
            game.Do(B("A wild booby may come aboard", true), "wait 40");
            Assert.Contains("on the Ketch", game.Do(See));
        }
    }

    [Fact]
    public void NeverFedSheGetsHungryAndGoesOneMorning()
    {
        using (Game game = AtSeaWithABird(true))
        {
            // The two durations are passed as text so the setting parser reads the fractions of a
            // game day.
            game.Do(B("A full belly lasts (game days)", "0.05"), B("At no food she goes after (game days)", "0.01"));
            game.Do("hour 12", "wait 30");
            // By midday with a short-lived belly her food has only partly run down.
            Assert.InRange(Keeper.Food, 70f, 90f);
            game.Do(T("Empty the bird belly now"), "wait 40");
            // Even starving, she does not leave at once during the day.
            Assert.False(game.Noted("She has gone to look for food."));
            Assert.Contains("starving - she will leave you", game.Do(Look));
            // She leaves at six in the morning, and leaving for food also ends the taming.
            game.Do("hour 6", "wait 5");
            Assert.True(game.Noted("The booby is gone. She has gone to look for food."));
            Assert.False(Keeper.Tamed);
        }
    }

    [Fact]
    public void SheHunkersInAStormPacesAtTheBowByLandAndHoversInFog()
    {
        using (Game game = AtSeaWithABird(true))
        {
            // A pretended storm sends her to the low perch, shown as the Hunker pose.
            game.Do(T("Pretend a severe storm for the bird"), "wait 60");
            Assert.Equal(PerchKind.Low, Keeper.Bird.PerchNow.Kind);
            Assert.Contains(", Hunker", game.Do(See));
            game.Do(T("Pretend a severe storm for the bird", false), T("Pretend land is near for the bird"));
            string seen = "";
            // Collects the see output step by step until both the Pace pose and the call sound
            // have appeared, with at most 150 steps.
            for (int s = 0; s < 150 && !(seen.Contains(", Pace") && game.Sounds.Contains("bird_call")); s++) seen += game.Do("wait 1", See);
            // The same bow point the perch test finds, with z above 5.5 and height 1.9.
            Assert.Contains("ship-local (0.00, 1.90, 5.85)", seen);
            Assert.Contains(", Pace", seen);
            Assert.Contains("bird_call", game.Sounds);
            game.Do(T("Pretend land is near for the bird", false), T("Pretend fog and hidden land for the bird"), "wait 40");
            Assert.True(game.Logged("the booby hangs over the bow"));
            Assert.Contains("bird_alarm", game.Sounds);
            Vector3 over = World.Sloop.boatModel.InverseTransformPoint(Keeper.Bird.Root.position);
            // The hover point is the bow perch raised 4 units, from 1.90 to 5.9, with a tolerance
            // of 1.5.
            Assert.True(Vector3.Distance(over, new Vector3(0f, 5.9f, 5.85f)) < 1.5f, "over the bow at " + over);
        }
    }

    /// <summary>
    /// The same moves as the pretend switches, but caused by real nearby land, real fog and a real
    /// storm.
    /// </summary>
    [Fact]
    public void TheRealLandFogAndStormMoveHerToo()
    {
        using (Game game = AtSeaWithABird(true))
        {
            Assert.Contains("at home on your ship", game.Do(Look));
            game.Do("sea 10", "wait 40");
            Assert.Contains("she senses land", game.Do(Look));
            // Sensing land puts her on the bow perch.
            Assert.Equal(PerchKind.Bow, Keeper.Bird.PerchNow.Kind);
            game.Do("sail 5", "fog 0.02", "wait 30");
            Assert.True(game.Logged("the booby hangs over the bow"));
            game.Do("fog 0.002", "weather storm 0.9", "wait 60");
            Assert.Equal(PerchKind.Low, Keeper.Bird.PerchNow.Kind);
            Assert.Contains("riding out the storm", game.Do(Look));
        }
    }

    [Fact]
    public void TheTestingSwitchesDoWhatTheySay()
    {
        using (Game game = new Game())
        {
            // With no bird, both switches must answer with the same note, counted exactly twice.
            game.Do(T("Send the bird fishing now"), T("Send the bird away now"), "wait 1");
            Assert.Equal(2, game.Notes.Count(n => n == "There is no bird aboard."));
            // Ashore the bring switch is refused.
            game.Do("ashore bone", T("Bring the bird now"), "wait 2");
            Assert.True(game.Noted("Stand aboard a ship of yours first."));
            game.Do("board Sloop", "sea 20", T("Bring the bird now"), "wait 40", T("Send the bird away now"), "wait 110");
            Assert.Null(Keeper.Bird);
            // Sending her away must not be logged as leaving unfed.
            Assert.False(game.Logged("the booby was not fed"));
            game.Do(T("Tame the bird now"), "wait 40");
            Assert.True(game.Noted("The booby is yours and will come to your ship (testing)."));
            game.Do(T("Show the bird perches"), "wait 1");
            // Marks are found by name among all transforms in the world.
            GameObject[] marks = Object.FindObjectsOfType<Transform>().Where(t => t.name == "bird perch mark").Select(t => t.gameObject).ToArray();
            // One mark for each perch the search finds with yards included.
            Assert.Equal(Read(World.Sloop, true).All.Count, marks.Length);
            // Red marks sit under a Mast and yellow ones under the main yard; one blue and one
            // green mark exist.
            Assert.Contains(marks, m => Colour(m) == Color.red && m.transform.parent.GetComponent<Mast>() != null);
            Assert.Contains(marks, m => Colour(m) == Color.yellow && m.transform.parent.name == "main yard");
            Assert.Equal(new[] { 1, 1 }, new[] { Color.blue, Color.green }.Select(c => marks.Count(m => Colour(m) == c)));
            game.Do(T("Show the bird perches", false), "wait 1");
            // Switching the display off must remove every mark.
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "bird perch mark");
        }
    }

    [Fact]
    public void HerTriesRunOutAndResettingThemBringsHerBack()
    {
        using (Game game = new Game())
        {
            // One try allowed, and one minute before another try.
            game.Do(B(Chance, 100), B("Tries before she stops coming", 1), B("Before she tries again (minutes)", 1));
            Visit(game, 1);
            game.Do("sea 10", "sail 5", "wait 180");
            Assert.True(game.Noted("The booby flies off, and something tells you she will not try again."));
            // After her single try runs out, the visit note appears once and stays at one for
            // another 140.
            Assert.Equal(1, game.Notes.Count(n => n == Coming));
            game.Do("wait 140");
            Assert.Equal(1, game.Notes.Count(n => n == Coming));
            // Written out in full because the value here is the literal text true.
            game.Do("set Bird: Reset her tries now = true", "wait 70");
            Assert.True(game.Noted("The booby's tries are reset: she may come again."));
            // After the reset a second visit starts within 70.
            Assert.Equal(2, game.Notes.Count(n => n == Coming));
        }
    }

    [Fact]
    public void SheFindsTheSloopsMastsYardBowRailsAndDeck()
    {
        using (Game game = new Game())
        {
            // Lets one step pass before the perches are read.
            game.Do("wait 1");
            BirdPerches p = Read(World.Sloop, true);
            Transform model = World.Sloop.boatModel;
            Vector3 At(BirdPerch b) => model.InverseTransformPoint(b.World);
            // The model's bow is +z and its up is +y, the axes the other tests use for ship-local
            // points.
            Assert.Equal(Vector3.forward, p.BowLocal);
            Assert.Equal(Vector3.up, p.UpLocal);
            Assert.InRange(p.HalfBeam, 1.4f, 1.55f);
            BirdPerch[] masts = p.All.Where(b => b.Kind == PerchKind.Mast).ToArray();
            // Two mast tops, rounded to heights 11 and 8 in the order found.
            Assert.Equal(new[] { 11f, 8f }, masts.Select(b => (float)System.Math.Round(At(b).y)));
            Assert.All(masts, b => Assert.NotNull(b.Parent.GetComponent<Mast>()));
            BirdPerch[] yard = p.All.Where(b => b.Kind == PerchKind.Yard).ToArray();
            Assert.Equal(2, yard.Length);
            // Two yard ends on the main yard, about 2.25 out on each side at height 7.58.
            Assert.All(yard, b => Assert.True(b.Parent.name == "main yard" && Near(Mathf.Abs(At(b).x), 2.25f, 0.1f) && Near(At(b).y, 7.58f)));
            BirdPerch bow = p.All.Single(b => b.Kind == PerchKind.Bow);
            Assert.True(At(bow).z > 5.5f && Near(At(bow).y, 1.9f));
            BirdPerch[] rails = p.All.Where(b => b.Kind == PerchKind.Near).ToArray();
            Assert.True(rails.Length > 16);
            // More than 16 rail perches at about 1.45 out; each Fwd points against its own offset
            // from the model origin, so it faces inboard.
            Assert.All(rails, b => Assert.True(Near(Mathf.Abs(At(b).x), 1.45f) && Vector3.Dot(b.Fwd, At(b)) < 0f));
            Assert.True(p.DeckSpots.Count > 16);
            // Deck spots lie within 1 of the centre line, on one of two deck heights.
            Assert.All(p.DeckSpots, s => Assert.True(Mathf.Abs(s.x) < 1f && (Near(s.y, 1f) || Near(s.y, 2.2f))));
            // There is exactly one low perch, and none of the yard kind when yards are left out.
            Assert.Single(p.All, b => b.Kind == PerchKind.Low);
            Assert.DoesNotContain(Read(World.Sloop, false).All, b => b.Kind == PerchKind.Yard);

            // A high perch is a mast top, a yard end or the bow; with the ship's model gone, none.
            for (int i = 0; i < 30; i++) Assert.Contains(p.AHigh().Kind, new[] { PerchKind.Mast, PerchKind.Yard, PerchKind.Bow, PerchKind.Platform });
            // Near you: a rail before a nearer deck spot, never at your feet, nothing far off.
            Assert.Equal(PerchKind.Near, p.NearYou(new Vector3(0f, 1f, 2.62f)).Kind);
            // With you standing by the port rail, the chosen perch must be more than 0.5 along the
            // ship from you.
            BirdPerch near = p.NearYou(new Vector3(-1.2f, 1f, 2.62f));
            Assert.True(Mathf.Abs(near.Local.z - 2.62f) > 0.5f, "not at your feet: " + near.Local);
            // A point 20 behind the origin is too far for any perch, so the result is null.
            Assert.Null(p.NearYou(new Vector3(0f, 1f, -20f)));
            // Clear deck: not by the crate.
            Assert.False(p.DeckClear(new Vector3(-0.75f, 1f, 2.62f)));
            Assert.True(p.DeckClear(new Vector3(0.75f, 1f, -0.38f)));
            // With the ship's model made inactive, no high perch is offered.
            model.gameObject.SetActive(false);
            Assert.Null(p.AHigh());
        }
    }
}
