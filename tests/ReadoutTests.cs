/*
 * Turns on the testing readouts one at a time and checks what they log or draw. These are her
 * route line and periodic readings, the recorder for ship launches and world shifts, and the
 * per-ship stair and perch readouts. Each readout switch is turned off again to check that the
 * output stops, and the readouts that read every ship reset their switch when they finish.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>Jobs 29 to 31: the testing readouts - her route line and sea readings, the launch recorder, the stair and
    /// perch readouts of every ship.</summary>
    public class ReadoutTests
    {
        /// <summary>
        /// Counts matching log lines, for checks that need an exact number of readings or records.
        /// </summary>
        private static int Lines(Game game, string words) => game.Log.Count(l => l.Contains(words));

        [Fact]
        public void HerRouteLineAndReadings()
        {
            using (var game = new Game())
            {
                game.Do("board Sloop", "set Testing: Give me a shepherd now = true");
                // The route can only be drawn once she has mapped the Sloop's decks, and that
                // mapping runs over real time, hence the wait on the log line.
                game.WaitFor("she has mapped the Sloop's decks");
                game.Do("set Testing: Show her route = true", "set Testing: Log her readings = true",
                        "walk 0.9 2.2 -4", "wait 1");
                LineRenderer line = Object.FindObjectOfType<LineRenderer>();
                Assert.True(line != null && line.enabled);
                Assert.Contains(", shown, points (", game.Do("see GalroLin route"));
                // The points are copied out of the LineRenderer. More than two means the route
                // bends: it is not a straight line from her to you.
                Vector3[] points = Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();
                Assert.True(points.Length > 2);
                // Along her deck, up the stair to the quarterdeck where you stand.
                Assert.InRange(points.First().y, 1f, 1.2f);
                // The last point lies near where you stand, at a height of about 2.2 and z of
                // about −4, on the quarterdeck.
                Assert.InRange(points.Last().y, 2.2f, 2.4f);
                Assert.InRange(points.Last().z, -4.5f, -3.5f);
                Assert.Contains("GalroLin readings: tilt 0.0", game.Log.Last(l => l.Contains("GalroLin readings")));

                // Over 11 s, exactly two more readings lines are logged.
                int before = Lines(game, "GalroLin readings");
                game.Do("wait 11");
                Assert.Equal(before + 2, Lines(game, "GalroLin readings"));
                Assert.False(line.enabled); // there: no route left to draw

                // With both switches off, the line stays hidden and no readings are added even
                // after you walk away.
                game.Do("set Testing: Show her route = false", "set Testing: Log her readings = false",
                        "walk 0 1 3", "wait 6");
                Assert.False(line.enabled);
                Assert.Equal(before + 2, Lines(game, "GalroLin readings"));
            }
        }

        [Fact]
        public void ShipLaunchesAndWorldShiftsAreLogged()
        {
            using (var game = new Game())
            {
                // The Sloop is given 6 s to settle before a heave of 5 lifts it, and the recorder
                // logs it as one launch line made of several rows.
                game.Do("board Sloop", "wait 6", "heave 5", "wait 4");
                string launch = game.Log.Single(l => l.Contains("LAUNCH"));
                Assert.Contains("] GalroLin recorder: LAUNCH of the Sloop: rising at", launch);
                string[] rows = launch.Split('\n');
                Assert.Contains(rows, r => r.StartsWith("   -4.9  0.00"));   // seconds before it, level on the sea
                // The rows between the two header rows and the closing row are samples. Their
                // fourth column is the height over the sea, and its maximum must come near the 5
                // of the heave.
                Assert.InRange(rows.Skip(2).Take(rows.Length - 3).Max(r => float.Parse(r.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)[3],
                    System.Globalization.CultureInfo.InvariantCulture)), 4.5f, 5f); // up near 5 m over the sea
                Assert.Equal("   what she touched: nothing hard", rows.Last());

                // Within 20 s of the last, another throw is not told again.
                game.Do("heave 5", "wait 4");
                Assert.Equal(1, Lines(game, "LAUNCH"));

                game.Do("shift", "wait 1");
                Assert.Equal(1, Lines(game, "GalroLin recorder: world shift"));

                // The 20 s wait runs past the quiet window after the last launch, so only the
                // switch now keeps the new heave and the shift out of the log.
                game.Do("set Testing: Log ship launches = false", "wait 20", "heave 5", "wait 4", "shift", "wait 1");
                Assert.Equal(1, Lines(game, "LAUNCH"));
                Assert.Equal(1, Lines(game, "GalroLin recorder: world shift"));
            }
        }

        [Fact]
        public void TheStairsOfEveryShipAreRead()
        {
            using (var game = new Game())
            {
                // Reading every ship takes real time, one ship after another, hence the 20 s wait.
                // The switch turns itself off when the reading is done.
                game.Do("set Testing: Read the stairs of every ship = true", "wait 20");
                Assert.True(game.Logged("GalroLin stair readout: 3 ship(s) in the world, reading each in turn."));
                Assert.Contains("1 flight(s) of stairs (heights 1.00 to 1.96 m", game.Log.Single(l => l.Contains("GalroLin stair readout, Sloop:")));
                Assert.Contains("0 flight(s) of stairs;", game.Log.Single(l => l.Contains("GalroLin stair readout, Ketch:")));
                Assert.Contains("0 flight(s) of stairs;", game.Log.Single(l => l.Contains("GalroLin stair readout, Trader:")));
                Assert.True(game.Logged("GalroLin stair readout: done."));
                Assert.False(game.Plugin.ReadEveryShipNow.Value);

                // The Sloop's quarterdeck taken off: no flight, and the bunk's top is a deck cut off from the rest.
                World.Sloop.walkCol.Find("quarterdeck").gameObject.SetActive(false);
                game.Do("set Testing: Read the stairs of every ship = true", "wait 20");
                string sloop = game.Log.Last(l => l.Contains("GalroLin stair readout, Sloop:"));
                Assert.Contains("0 flight(s) of stairs;", sloop);
                // With the quarterdeck gone, 50 walkable spots are cut off from the main 701, and
                // the nearest of them is at the bunk's top.
                Assert.Contains("50 spots apart from the main 701: nearest at (-0.50, 1.50, -5.70)", sloop);
            }
        }

        [Fact]
        public void TheBirdPerchesOfEveryShipAreRead()
        {
            using (var game = new Game())
            {
                // The perch counts come by kind for each ship, and the Sloop's line also names
                // where each yard end is.
                game.Do("set Testing: Read the bird perches of every ship = true", "wait 10");
                Assert.True(game.Logged("GalroLin perch readout: 3 ship(s) in the world, reading each in turn."));
                string sloop = game.Log.Single(l => l.Contains("GalroLin perch readout, Sloop:"));
                Assert.Contains("Mast 2, Bow 1, Yard 2", sloop);
                Assert.Contains("Yard the port end of the main yard at (-2.2, 7.6, 0.6)", sloop);
                Assert.Contains("Mast 2, Bow 1, Yard 0", game.Log.Single(l => l.Contains("GalroLin perch readout, Ketch:")));
                Assert.Contains("Mast 1, Bow 1, Yard 0", game.Log.Single(l => l.Contains("GalroLin perch readout, Trader:")));
                Assert.True(game.Logged("GalroLin perch readout: done."));

                // Yards switched off: none of their ends.
                game.Do("set Bird: She may perch on square yards = false", "set Testing: Read the bird perches of every ship = true", "wait 10");
                Assert.Contains("Mast 2, Bow 1, Yard 0", game.Log.Last(l => l.Contains("GalroLin perch readout, Sloop:")));
            }
        }
    }
}
