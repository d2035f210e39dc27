using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GalroLin
{
    /// <summary>
    /// What any body she walks about has to be able to do. The cat and the dog
    /// alike: walk to a spot on her own deck, climb between levels and find her
    /// way about it - so the lifting of that is here, where both of them use it.
    /// </summary>
    internal abstract class DeckWalker : MonoBehaviour
    {
        /// <summary>The deck she is on, the transform it stands on, and the deck's walk colliders.</summary>
        internal BoatRefs Boat;
        internal Transform WorldBoat;
        internal Transform WalkCol;

        protected Vector3 _pos;                // ship-local, on her deck
        protected Vector3 _fwd;
        protected Vector3 _up;
        /// <summary>The height she is shown at, easing up to her own.</summary>
        protected float _shownH;
        protected Animator _anim;
        protected GameObject _model;
        protected SkinnedMeshRenderer _smr;
        protected DeckMap _map;
        protected bool _wasAboard;
        protected float _mapTryAt;
        protected List<Vector3> _route;
        protected int _wp;
        protected bool _routeReached;        // was the last route found one that got all the way there?
        protected float _replanAt;
        protected Vector3 _routeGoal;
        protected bool _noWay;               // the last route found does not reach a goal not far above her
        protected bool _here;
        protected float _hereAt;
        protected List<Vector3> _flight;            // the stairs being climbed, one run only
        protected int _fi;
        protected float _pitch;
        protected float _pitchWant;
        protected LineRenderer _line;
        protected float _blockedUntil;
        protected int _stepFails;
        protected int _state = -1;
        protected float _stepSpeed = 0.8f;
        float _stepSlope;                    // how far up per metre forward the current step goes
        readonly List<Collider> _moved = new List<Collider>();
        float _movedAt;
        float _movedSince;
        int _movedSig;
        bool _movedAny;
        Vector3 _wentFrom;                   // where she was when she last felt she was getting somewhere
        float _wentAt;
        float _walkSeen;                     // the last time she is known to have been walking
        int _stuck;                          // setbacks running, for as long as she keeps getting nowhere

        /// <summary>
        /// Height window per ship, shared by all walkers. It only ever widens, so a later read
        /// still covers floors an earlier one did.
        /// </summary>
        static readonly Dictionary<BoatRefs, Vector2> Windows = new Dictionary<BoatRefs, Vector2>();
        /// <summary>
        /// The last reading logged per walker and ship, so a rebuild that finds the same is not
        /// logged again.
        /// </summary>
        static readonly Dictionary<string, string> Logged = new Dictionary<string, string>();

        /// <summary>
        /// A map of a ship read before this instant is thrown away and read again.
        /// </summary>
        internal static float YardClosedAt = -1000f;

        protected abstract Dictionary<BoatRefs, DeckMap> MapStore { get; }
        protected abstract float ClimbSpeed { get; }

        /// <summary>The name the ship itself is known by, for the log.</summary>
        internal string BoatName =>
            Boat != null ? Boat.name.Replace("(Clone)", "").Trim() : "ship";

        /// <summary>Whether she is herself on a camera just now.</summary>
        internal bool InSight => _smr != null && _smr.isVisible;

        /// <summary>The plugin, with its settings.</summary>
        protected GalroLinPlugin P => GalroLinPlugin.Instance;
        protected virtual PetBody Pet => PetBody.Dog;
        protected virtual string Who => "she";

        // What her body is like, the cat overruling where she differs. These are
        // the dog's.

        /// <summary>Highest a step she will be given credit for taking.</summary>
        protected virtual float StepLimit => 0.36f;
        /// <summary>How high up the chest she is turned away at.</summary>
        protected virtual float ChestHeight => 0.46f;
        /// <summary>How wide her chest is, as the radius of the cast ahead of her.</summary>
        protected virtual float ChestRadius => 0.11f;
        /// <summary>How far above her own height the ground under a spot is looked for from.</summary>
        protected virtual float GroundOver => 0.55f;
        /// <summary>How far above or below a point she may be and still have passed it.</summary>
        protected virtual float PassedRise => 0.6f;

        // The cat watches the season as the dog does: the tilt of the ship and
        // the weather, with the same readings and thresholds.

        const float MaxPitch = 38f;          // how steep her body will lean against stairs
        protected float _tilt;               // degrees away from level, right now
        protected float _tiltPeak;           // the worst lately, decaying a few degrees a second
        float _heaveMin = float.MaxValue;
        float _heaveMax = float.MinValue;
        float _heaveNow;
        float _heaveAt;
        float _seaAt;
        float _roughUntil;
        float _severeUntil;
        float _stormyUntil;

        protected bool _rough;
        protected bool _severe;               // rough, and a storm besides
        protected bool _stormy;

        /// <summary>Reads the season, a few times a second - the same work whether
        /// it is the dog or her who is there to feel it.</summary>
        protected void SenseSea(float dt)
        {
            if (P == null)
            {
                return;
            }

            // _up is ship-local, so against world up this is heel and pitch together.
            _tilt = Vector3.Angle(WorldBoat.TransformDirection(_up), Vector3.up);
            // The peak falls 2° a second. Example: a peak of 20° with the ship now at 5° is 10°
            // after five seconds.
            _tiltPeak = Mathf.Max(_tilt, _tiltPeak - 2.0f * dt);

            // How hard she is being heaved up and down, from what is seen of her own level.
            float h = WorldBoat.position.y;
            if (Mathf.Abs(h - _heaveNow) > 5f)
            {
                _heaveMin = float.MaxValue;
                _heaveMax = float.MinValue;                  // a different boat; measure from again
            }
            _heaveNow = h;
            _heaveMin = Mathf.Min(_heaveMin, h);
            _heaveMax = Mathf.Max(_heaveMax, h);

            // Min and max follow every call; the rest is read at most every half second.
            if (Time.time < _seaAt)
            {
                return;
            }

            _seaAt = Time.time + 0.5f;
            // Heave is the span of heights since the window last restarted, taken before it
            // restarts every 8 s. Example: 2.1 to 3.4 m is a heave of 1.3 m.
            float heave = _heaveMax > _heaveMin ? _heaveMax - _heaveMin : 0f;
            if (Time.time >= _heaveAt)
            {
                _heaveAt = Time.time + 8f;
                _heaveMin = h;
                _heaveMax = h;
            }

            string weather = null;
            float lerp = 0f;
            // Weather that fails to read leaves none and strength 0: no storm.
            try
            {
                if (WeatherStorms.instance != null)
                {
                    weather = WeatherStorms.instance.outCurrentWeather;
                    lerp = WeatherStorms.instance.outCurrentLerp;
                }
            }
            catch (Exception)
            {
            }

            bool rough = false;
            bool severe = false;
            if (P.ReactToWeather.Value)
            {
                // Rough is a steep peak or a strong storm. Severe needs both the storm and a peak
                // past ShelterDegrees.
                rough = _tiltPeak >= P.RoughDegrees.Value || (weather == "storm" && lerp >= P.StormStrength.Value);
                severe = weather == "storm" && lerp >= P.StormStrength.Value && _tiltPeak >= P.ShelterDegrees.Value;
            }

            // The pretend setting forces the season: 1 rough, 2 or more a full storm.
            int pretend = P.PretendWeather.Value;
            if (pretend == 1)
            {
                rough = true;
            }
            else if (pretend >= 2)
            {
                rough = true;
                severe = true;
            }

            // Stormy holds for 10 s after the last storm reading.
            if ((P.ReactToWeather.Value && weather == "storm" && lerp >= P.StormStrength.Value) || pretend >= 2)
            {
                _stormyUntil = Time.time + 10f;
            }

            bool stormy = Time.time < _stormyUntil && (P.ReactToWeather.Value || pretend >= 2);

            // Severe holds 30 s and carries rough with it. Rough alone holds 10 s, taken with Max
            // so it never cuts a longer hold short.
            if (severe)
            {
                _severeUntil = Time.time + 30f;
                _roughUntil = Time.time + 30f;
            }

            if (rough)
            {
                _roughUntil = Mathf.Max(_roughUntil, Time.time + 10f);
            }

            // Holds lapse at once when weather is ignored and the pretend setting does not cover
            // the flag: 1 keeps only rough.
            _severe = Time.time < _severeUntil && (P.ReactToWeather.Value || pretend >= 2);
            _rough = Time.time < _roughUntil && (P.ReactToWeather.Value || pretend >= 1);
            _stormy = stormy;
            SeaRead(heave, weather, lerp);
        }

        /// <summary>What a body does with what the sea is like, beyond keeping
        /// its flags. Called a few times a second with the heave, the weather
        /// and its strength.</summary>
        protected virtual void SeaRead(float heave, string weather, float lerp)
        {
        }

        /// <summary>Reads the deck she is on, if it has not been read or its map
        /// has gone stale. In the world, the deck's own walk colliders; on the
        /// homestead, those the build counts, within its radius.</summary>
        protected void EnsureMap(bool justBoarded)
        {
            if (WalkCol == null || GalroLinPlugin.Instance == null)
            {
                return;
            }

            // Read nothing until the homestead's scenes have finished loading,
            // or a deck is learned that is about to change.
            HomeRefs home = Boat as HomeRefs;
            if (home != null && GameState.loadingScenes > 0)
            {
                return;
            }

            // Read what the player carried off or moved since she last looked,
            // so she neither stands on nor waits at where it was.
            WatchMoves();

            DeckMap prev;
            MapStore.TryGetValue(Boat, out prev);
            // Moved things count once the map is hers, nothing has changed for a second, and the
            // map is at least 5 s old.
            bool changed = _movedAny && ReferenceEquals(prev, _map) && Time.time - _movedSince > 1f
                && Time.time - prev.BuiltAt > 5f;

            // A map still being built is never stale, so one build at a time runs per ship in a
            // store. At sea a ready map is also read again after boarding 2 min on, when she
            // arrived after it was built, after 2 min with no way found, or when it predates
            // YardClosedAt.
            bool stale = prev == null
                || prev.Ready && (changed
                    || home == null && (justBoarded && Time.time - prev.BuiltAt > 120f
                        || _here && prev.BuiltAt < _hereAt
                        || _noWay && Time.time - prev.BuiltAt > 120f
                        || prev.BuiltAt < YardClosedAt));

            // Never read while the player is on the ratlines or in a shipyard. _mapTryAt spaces
            // out the tries.
            if (stale
                && Time.time >= _mapTryAt
                && !GameState.onRatlines
                && GameState.currentShipyard == null)
            {
                if (!LocalBounds(out Vector3 min, out Vector3 max))
                {
                    // No bounds: try again in 5 s.
                    _mapTryAt = Time.time + 5f;
                    return;
                }

                _noWay = false;
                Transform walk = WalkCol;
                Func<Collider, bool> usable = home != null
                    ? (Func<Collider, bool>)home.Counts
                    : delegate(Collider c)
                    {
                        return c != null && !c.isTrigger && walk != null && c.transform.IsChildOf(walk)
                               && c != Refs.charController;
                    };

                // The heights read, around the player's feet, widened to any
                // window read on this deck before.
                float feet = H(PlayerFeet());
                // The window runs from 7 m below the player's feet to 4.5 m above at sea, and 12 m
                // either way on the homestead.
                float lo = feet
                    - (home != null ? 12f : 7f);
                float hi = feet
                    + (home != null ? 12f : 4.5f);
                if (Windows.TryGetValue(Boat, out Vector2 w))
                {
                    lo = Mathf.Min(lo, w.x);
                    hi = Mathf.Max(hi, w.y);
                }

                // On the homestead nothing below the ground is read.
                if (home != null)
                {
                    lo = Mathf.Max(lo, 0.1f);
                }

                Windows[Boat] = new Vector2(lo, hi);

                DeckMap m = new DeckMap(walk, _up, LongAxis(), min, max, lo, hi, usable, Pet);
                if (home != null)
                {
                    m.UseArea(HomeRefs.Radius, lo, hi);
                }

                // Stored at once, not ready, so no other walker on this store starts a second
                // build. _map keeps the old map until this one is ready.
                MapStore[Boat] = m;
                // Run on the plugin rather than on her, so the build goes on if she is destroyed.
                GalroLinPlugin.Instance.StartCoroutine(BuildMap(m, BoatName, Who));
            }

            DeckMap got;
            if (MapStore.TryGetValue(Boat, out got) && got.Ready)
            {
                _map = got;
            }
        }

        /// <summary>Builds a map a few centimetres at a time.</summary>
        static IEnumerator BuildMap(DeckMap m, string ship, string who)
        {
            IEnumerator e = m.Build(3f);
            while (true)
            {
                bool next;
                try
                {
                    next = e.MoveNext();
                }
                catch (Exception ex)
                {
                    GalroLinPlugin.Log.LogWarning("GalroLin: mapping the " + ship + "'s decks - " + ex.Message + "\n" + ex.StackTrace);
                    yield break;
                }

                if (!next)
                {
                    break;
                }

                yield return e.Current;
            }

            string key = who + "|" + ship;
            // Logged only when the reading differs from the last one logged for her on this ship.
            if (!Logged.TryGetValue(key, out string last) || last != m.Reading)
            {
                Logged[key] = m.Reading;
                GalroLinPlugin.Log.LogInfo("GalroLin: " + who + " has mapped the " + ship + "'s decks - " + m.Stats + ".");
            }
        }

        /// <summary>
        /// Maps every ship in the world in turn and logs what each map found,
        /// for checking how its stairs are read.
        /// </summary>
        internal static IEnumerator ReadEveryShip()
        {
            BoatRefs[] all = UnityEngine.Object.FindObjectsOfType<BoatRefs>();
            GalroLinPlugin.Log.LogInfo("GalroLin stair readout: " + all.Length + " ship(s) in the world, reading each in turn.");
            foreach (BoatRefs b in all)
            {
                if (b == null || b.walkCol == null)
                {
                    continue;
                }

                Transform walk = b.walkCol;
                string name = b.name.Replace("(Clone)", "").Trim();
                if (!BoundsOf(walk, out Vector3 min, out Vector3 max))
                {
                    GalroLinPlugin.Log.LogInfo("GalroLin stair readout, " + name + ": its walk copy is switched off.");
                    continue;
                }

                // The same axes as Find, except the up is not squared and the axis is not turned
                // towards the bow.
                Vector3 up = walk.InverseTransformDirection(Vector3.up).normalized;
                Vector3 f = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
                Vector3 horiz = f.sqrMagnitude > 0.5f ? f.normalized
                                    : (Vector3.up - up * Vector3.Dot(Vector3.up, up)).normalized;
                Vector3 side = Vector3.Cross(up, horiz);
                Vector3 along = Mathf.Abs(Vector3.Dot(max - min, horiz)) >= Mathf.Abs(Vector3.Dot(max - min, side))
                    ? horiz : side;

                float low = float.MaxValue;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y,
                                            (i & 4) == 0 ? min.z : max.z);
                    low = Mathf.Min(low, Vector3.Dot(c, up));
                }

                Func<Collider, bool> usable = col => col != null && !col.isTrigger && walk != null
                                                    && col.transform.IsChildOf(walk)
                                                    && col != Refs.charController;
                // The window runs from 1 m below the box's lowest corner to 12 m above it.
                DeckMap map = new DeckMap(walk, up, along, min, max, low - 1f, low + 12f, usable,
                                          PetBody.Dog);
                IEnumerator e = map.Build(3f);
                while (true)
                {
                    bool next = false;
                    try
                    {
                        next = e.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        GalroLinPlugin.Log.LogWarning("GalroLin stair readout, " + name + ": " + ex.Message);
                        break;
                    }

                    if (!next)
                    {
                        break;
                    }

                    yield return e.Current;
                }

                GalroLinPlugin.Log.LogInfo("GalroLin stair readout, " + name + ": " + map.Stats + ".");
            }

            GalroLinPlugin.Log.LogInfo("GalroLin stair readout: done.");
        }

        void WatchMoves()
        {
            if (_map == null || !_map.Ready || Time.time < _movedAt)
            {
                return;
            }

            // Moved colliders are read at most every 0.4 s.
            _movedAt = Time.time + 0.4f;
            int sig;
            _movedAny = _map.ReadMoved(_moved, out sig);
            // A new signature restarts the clock that EnsureMap waits a second on.
            if (sig != _movedSig)
            {
                _movedSig = sig;
                _movedSince = Time.time;
            }
        }

        /// <summary>
        /// Whether something moved since her map was read has come to stand
        /// between two of her spots. The map says nothing of it, so without this
        /// she would walk straight through it. Two heights of a body are tested -
        /// near her feet and at her chest.
        /// </summary>
        bool ShutBetween(Vector3 a, Vector3 b)
        {
            if (_moved.Count == 0 || WalkCol == null)
            {
                return false;
            }

            return ShutLine(a + _up * 0.12f, b + _up * 0.12f)
                   || ShutLine(a + _up * ChestHeight, b + _up * ChestHeight);
        }

        /// <summary>Whether any moved collider crosses the straight line between two
        /// ship-local points, cast from both ends.</summary>
        bool ShutLine(Vector3 a, Vector3 b)
        {
            Vector3 p = WalkCol.TransformPoint(a);
            Vector3 q = WalkCol.TransformPoint(b);
            Vector3 dd = q - p;
            float dist = dd.magnitude;
            // Ends closer than 1 mm read as open.
            if (dist < 0.001f)
            {
                return false;
            }

            // Cast from both ends: a collider one end lies inside is not met by a ray starting
            // within it, but it is from the other end.
            Ray fwd = new Ray(p, dd / dist);
            Ray rev = new Ray(q, -dd / dist);
            foreach (Collider c in _moved)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (c.Raycast(fwd, out _, dist) || c.Raycast(rev, out _, dist))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether she has been driven at the same spot without answer, so she
        /// does not keep circling for ever. Only walking counts: a gap of more
        /// than half a second since it was last asked starts the clock over.
        /// </summary>
        protected bool NoHeadway()
        {
            // After a gap in walking, the clock starts over from here.
            if (Time.time - _walkSeen > 0.5f)
            {
                _wentFrom = _pos;
                _wentAt = Time.time;
            }

            _walkSeen = Time.time;
            // Going 0.4 m (0.16 squared) counts as headway and clears the setbacks.
            if ((_pos - _wentFrom).sqrMagnitude > 0.16f)
            {
                _wentFrom = _pos;
                _wentAt = Time.time;
                _stuck = 0;
                return false;
            }

            // 4 s without 0.4 m of headway.
            return Time.time - _wentAt > 4f;
        }

        /// <summary>
        /// Told her way blocked: shuts that spot on her map, and stops her a
        /// while, longer each time she is still getting nowhere.
        /// </summary>
        protected void GiveWayUp(bool routed, Vector3 target)
        {
            // Setbacks are capped at 3. The stop is 4, 8 and then 16 s, the same value the log
            // gives as 2 << _stuck.
            _stuck = Mathf.Min(_stuck + 1, 3);
            _blockedUntil = Time.time + 2f * (1 << _stuck);
            _wentAt = Time.time;

            if (routed && _map != null)
            {
                // Shuts the spot a quarter metre towards the target. Setting _replanAt to 0 makes
                // the next RouteTarget plan again.
                _map.Shut(_pos + Flat(target - _pos).normalized * 0.25f, 20f);
                _replanAt = 0f;
            }

            GalroLinPlugin.Log.LogInfo("GalroLin: " + Who + " is getting nowhere at ship-local " + _pos.ToString("F2")
                + ", making for " + target.ToString("F2") + ": she stops for " + (2 << _stuck)
                + " s (" + _moved.Count + " thing(s) moved since her map).");
        }

        /// <summary>
        /// Where she should head next to reach the goal. Follows <see cref="_route"/>,
        /// planning it again when it is old or the goal has moved; false when there is
        /// no route at all.
        /// </summary>
        protected bool RouteTarget(Vector3 goal, out Vector3 target)
        {
            target = goal;
            // A route that got there is planned again when the goal moves 0.6 m; one that fell
            // short, only after 3 m.
            if (_route == null || Time.time >= _replanAt
                || Flat(goal - _routeGoal).magnitude > (_routeReached ? 0.6f : 3f))
            {
                _route = _map.Route(_pos, goal, out _routeReached);
                _wp = 0;
                // A route that got there is renewed every second; one that did not, every 4 s.
                _replanAt = Time.time + (_routeReached ? 1f : 4f);
                _routeGoal = goal;

                // A route that does not get there, to a goal not far above her,
                // means there is no way there.
                _noWay = !_routeReached && H(goal) - H(_pos) < 4f;
                DrawRoute();
            }

            if (_route == null || _route.Count == 0)
            {
                return false;
            }

            if (_wp == 0 && _route.Count > 1)
            {
                _wp = 1;
            }

            // A point is passed within 0.3 m, or 0.12 m when the next one is a stair, and within
            // PassedRise in height. The last point is never passed this way.
            while (_wp < _route.Count - 1 && (Flat(_route[_wp] - _pos).magnitude
                       < (_map.IsStair(_route[_wp + 1]) ? 0.12f : 0.3f) && Mathf.Abs(H(_route[_wp]) - H(_pos)) < PassedRise))
            {
                _wp++;
            }

            // A route that got there ends on the goal itself, not its last map point.
            target = (_wp == _route.Count - 1 && _routeReached) ? goal : _route[_wp];
            return true;
        }

        /// <summary>Whether the way on from here is up or down a stair.</summary>
        protected virtual bool StairsAhead() =>
            _wp < _route.Count && (_map.IsStair(_route[_wp]) || (_wp > 0 && _map.IsStair(_route[_wp - 1])));

        /// <summary>
        /// Takes the whole run of stair points as one climb. Every stair cell is a station,
        /// and walking to each and stopping there is a beat her feet do not share with the
        /// run continuing - so lining the run up first and climbing it as one path is the
        /// difference between marching to a spot and going up.
        /// </summary>
        protected void BeginStairs()
        {
            _flight = new List<Vector3>();
            for (int i = _wp; i < _route.Count; i++)
            {
                _flight.Add(_route[i]);
                // The first point off the stair ends the run and is kept, so she climbs onto the
                // landing.
                if (!_map.IsStair(_route[i]))
                {
                    break;
                }
            }

            // Something moved anywhere along the run stops her before she starts,
            // and the way is planned again shortly.
            Vector3 from = _pos;
            foreach (Vector3 p in _flight)
            {
                if (ShutBetween(from, p))
                {
                    _flight = null;
                    _route = null;
                    _replanAt = Time.time + 1f;
                    _blockedUntil = Time.time + 1.5f;
                    return;
                }

                from = p;
            }

            _fi = 0;
            _route = null;
        }

        /// <summary>Goes up or down the run, on its slope, the feet settling onto what the run means to be flat.</summary>
        protected void ClimbStairs(float dt)
        {
            // Something moved in her way while she is already standing on the
            // stair stops her on it rather than going up through it.
            if (ShutBetween(_pos, _flight[_fi]))
            {
                // She is set down on the floor under her, not left in mid-climb.
                _pos = Settle(_pos, 0.3f, 1.0f);
                _flight = null;
                _route = null;
                _replanAt = 0f;
                _blockedUntil = Time.time + 1.5f;
                return;
            }

            // A budget of distance per frame, spent over as many points as it covers.
            float left = ClimbSpeed * dt;
            while (left > 0f && _flight != null)
            {
                Vector3 goal = _flight[_fi] - _pos;
                float d = goal.magnitude;
                float along = Flat(goal).magnitude;

                // The bow comes round to the climb as it meets it, so she turns in
                // towards the stair rather than arriving already facing it.
                if (along > 0.01f)
                {
                    Turn(goal, 220f * dt);
                    // The lean follows the climb's slope, capped at 38°. Example: 0.2 m up over
                    // 0.25 m along is 38.7°, so 38°.
                    _pitchWant = Mathf.Clamp(Mathf.Atan2(H(goal), along) * Mathf.Rad2Deg, -MaxPitch, MaxPitch);
                }

                if (d > left)
                {
                    _pos += goal / d * left;
                    return;
                }

                _pos = _flight[_fi];
                left -= d;
                if (++_fi >= _flight.Count)
                {
                    _flight = null;
                    _route = null;

                    // Re-plan from the top of the flight rather than stopping short - stopping
                    // a foot shy of it is a visibly different thing from getting there.
                    _replanAt = 0f;
                    _blockedUntil = 0f;
                }
            }
        }

        /// <summary>Whether a ship-local spot (the player's) stands over one of her deck's own colliders.</summary>
        protected bool FeetOnDeck(Vector3 pl)
        {
            if (GameState.onRatlines)
            {
                return false;
            }

            // From 0.2 m above the spot, 2.5 m down along world down.
            foreach (RaycastHit h in Physics.RaycastAll(WalkCol.TransformPoint(pl + _up * 0.2f), Vector3.down, 2.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Mine(h.collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The spot on the map under the player's feet.</summary>
        protected Vector3 PlayerFeet()
        {
            CharacterController cc = Refs.charController;
            // The capsule's bottom: its centre less half its height, scaled as the controller is.
            Vector3 feetWorld = cc.transform.TransformPoint(cc.center)
                                - Vector3.up * (cc.height * 0.5f * cc.transform.lossyScale.y);
            return WalkCol.InverseTransformPoint(feetWorld);
        }

        /// <summary>A line along her planned way, a little above the deck, so she can be watched going.</summary>
        void DrawRoute()
        {
            if (GalroLinPlugin.Instance == null || !GalroLinPlugin.Instance.ShowRoute.Value
                || _route == null || _route.Count <= 1)
            {
                if (_line != null)
                {
                    _line.enabled = false;
                }
                return;
            }

            if (_line == null)
            {
                GameObject go = new GameObject("GalroLin route");
                go.transform.SetParent(WorldBoat, false);
                _line = go.AddComponent<LineRenderer>();
                _line.useWorldSpace = false;
                _line.widthMultiplier = 0.03f;
                Shader s = Shader.Find("Sprites/Default");
                if (s != null)
                {
                    _line.sharedMaterial = new Material(s) { color = new Color(1f, 0.85f, 0.1f) };
                }

                _line.startColor = _line.endColor = new Color(1f, 0.85f, 0.1f);
                _line.shadowCastingMode = ShadowCastingMode.Off;
                _line.receiveShadows = false;
            }

            _line.enabled = true;
            _line.positionCount = _route.Count;
            for (int i = 0; i < _route.Count; i++)
            {
                _line.SetPosition(i, _route[i] + _up * 0.06f);
            }
        }

        /// <summary>Her line goes with her - a line left behind would still be drawn where she took it.</summary>
        protected virtual void OnDestroy()
        {
            if (_line != null)
            {
                // The material was made for this line, so it goes with it.
                UnityEngine.Object.Destroy(_line.sharedMaterial);
                UnityEngine.Object.Destroy(_line.gameObject);
            }
        }

        /// <summary>Goes towards a point, trying a few headings either side when straight on is shut; optionally following the point's own slope (a stair) rather than walking level.</summary>
        protected bool Step(Vector3 goal, float dt, float reach, bool followSlope = false)
        {
            Vector3 toG = Flat(goal - _pos);
            float d = toG.magnitude;
            // Within 5 cm, level, she is there.
            if (d < 0.05f)
            {
                return true;
            }

            Vector3 dir = toG / d;
            float s = Mathf.Min(d, _stepSpeed * dt);
            // The slope is capped at 2 m up per metre along, either way.
            _stepSlope = followSlope ? Mathf.Clamp(Vector3.Dot(goal - _pos, _up) / d, -2f, 2f) : 0f;

            // Straight on first, then each side alternately out to 90°.
            foreach (float a in new[] { 0f, 30f, -30f, 60f, -60f, 90f, -90f })
            {
                Vector3 trial = Quaternion.AngleAxis(a, _up) * dir;

                // Headings far off her bow get smaller steps, so she turns
                // towards them rather than walking sideways.
                float dev = Vector3.Angle(_fwd, trial);
                // The step is scaled by the cosine of how far the heading is off her bow, never
                // below 15%. Example: 60° off gives half a step, 90° gives 15%.
                float fit = Mathf.Max(0.15f, Mathf.Cos(dev * Mathf.Deg2Rad));

                if (Clear(trial, s * fit, reach, out Vector3 np))
                {
                    Turn(trial, 220f * dt);
                    _pos = np;
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a step to that side is open - ground within a step's height, and nothing in the way of her chest.</summary>
        bool Clear(Vector3 d, float s, float reach, out Vector3 next)
        {
            next = _pos;
            if (!Ground(_pos + d * s, out Vector3 g))
            {
                return false;
            }

            // Ground more than StepLimit above or below her is no step.
            if (Mathf.Abs(Vector3.Dot(g - _pos, _up)) > StepLimit)
            {
                return false;
            }

            Vector3 from = WalkCol.TransformPoint(_pos + _up * ChestHeight);
            Vector3 inWorld = WalkCol.TransformDirection(d + _up * _stepSlope).normalized;
            // The cast runs along the slope, stretched to cover the climb. Example: a 0.32 m reach
            // at slope 1 casts about 0.45 m.
            if (Blocked(from, inWorld, (s + reach) * Mathf.Sqrt(1f + _stepSlope * _stepSlope), ChestRadius))
            {
                return false;
            }

            if (ShutBetween(_pos, g))
            {
                return false;
            }

            next = g;
            return true;
        }

        /// <summary>Whether a leap that way is open: the step itself, a clear line from her chest up to the given height, and from there on across to where she is heading.</summary>
        protected bool LeapClear(Vector3 d, float s, float high, out Vector3 landing)
        {
            // Cleared first, since Clear reads it and a leap is taken as level.
            _stepSlope = 0f;
            if (!Clear(d, s, 0.25f, out landing))
            {
                return false;
            }

            Vector3 from = WalkCol.TransformPoint(_pos + _up * ChestHeight);
            Vector3 to = WalkCol.TransformPoint(_pos + _up * high);
            Vector3 inWorld = WalkCol.TransformDirection(d).normalized;
            return !Blocked(from, (to - from).normalized, Mathf.Max(0.01f, (to - from).magnitude), ChestRadius)
                   && !Blocked(to, inWorld, s + 0.25f, ChestRadius);
        }

        /// <summary>The nearest walking surface under a spot, looked for from a little above her own height.</summary>
        protected bool Ground(Vector3 local, out Vector3 g)
        {
            g = local;
            float atHere = Vector3.Dot(_pos, _up);
            // Looking down from GroundOver above her, with a 1.5 m ray. For the dog that is from
            // 0.55 m above to 0.95 m below.
            Vector3 fromU = WalkCol.TransformPoint(Flat(local) + _up * (atHere + GroundOver));
            float best = float.MaxValue;
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(fromU, Vector3.down, 1.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Mine(h.collider) && h.distance < best)
                {
                    best = h.distance;
                    g = WalkCol.InverseTransformPoint(h.point);
                    found = true;
                }
            }

            return found;
        }

        bool Blocked(Vector3 from, Vector3 dir, float len, float r)
        {
            foreach (RaycastHit h in Physics.SphereCastAll(from, r, dir, len, ~0, QueryTriggerInteraction.Ignore))
            {
                // A hit at distance 0 is a collider the sphere starts inside; it is passed over.
                if (h.distance > 0f && Mine(h.collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Whether a collider is one of this deck's own, worth standing on: on the homestead, the Homestead's; on the boat she is on, that boat's.</summary>
        protected bool Mine(Collider c)
        {
            if (Boat is HomeRefs home)
            {
                return home.Counts(c);
            }

            return c != null && !c.isTrigger && WalkCol != null && c.transform.IsChildOf(WalkCol)
                   && c != Refs.charController;
        }
        /// <summary>The floor her deck has under a ship-local spot: from above, the nearest thing standing there - through a multi-floor boat too, which one straight cast through it would stop on the first of.</summary>
        protected Vector3 Settle(Vector3 local, float above, float depth)
        {
            if (WalkCol == null)
            {
                return local;
            }

            Vector3 from = WalkCol.TransformPoint(local + _up * above);
            float best = float.MaxValue;
            Vector3 result = local;
            foreach (RaycastHit h in Physics.RaycastAll(from, Vector3.down, depth, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Mine(h.collider) && h.distance < best)
                {
                    best = h.distance;
                    result = WalkCol.InverseTransformPoint(h.point);
                }
            }

            return result;
        }

        /// <summary>A step off the player, to either side or along the boat, on deck at about his own height; where there is none, his own spot.</summary>
        protected Vector3 BesidePlayer(Vector3 pl)
        {
            // Read where she stands off the floor under his feet.
            Vector3 here = Settle(pl, 0.2f, 2.5f);
            Vector3 pa = Flat(LongAxis()).normalized;
            Vector3 side = Vector3.Cross(_up, pa);
            foreach (Vector3 d in new[] { side, -side, -pa, pa })
            {
                // A metre off, first to either side, then behind and ahead along the boat.
                Vector3 t = Settle(here + d * 1.0f, 0.6f, 1.4f);
                // The spot must have deck under it and lie within 0.35 m of his height.
                if (!HasDeck(t) || Mathf.Abs(Vector3.Dot(t - here, _up)) >= 0.35f)
                {
                    continue;
                }

                // It must stand at least half a metre off him, level.
                if (Flat(t - here).sqrMagnitude > 0.25f)
                {
                    return t;
                }
            }

            return here;
        }

        /// <summary>Whether a ship-local spot is where her deck is - a floor stands within reach below it.</summary>
        protected bool HasDeck(Vector3 local)
        {
            // Only a floor within 0.2 m below counts, looked for from 5 cm above the spot.
            foreach (RaycastHit h in Physics.RaycastAll(WalkCol.TransformPoint(local + _up * 0.05f), Vector3.down, 0.2f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Mine(h.collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Height of a ship-local point along her up.</summary>
        protected float H(Vector3 v) => Vector3.Dot(v, _up);

        bool LocalBounds(out Vector3 min, out Vector3 max)
        {
            if (Boat is HomeRefs)
            {
                float r = HomeRefs.Radius;
                // A square of the homestead's radius, as good as endless in height.
                min = new Vector3(-r, -2000f, -r);
                max = new Vector3(r, 2000f, r);
                return true;
            }

            return BoundsOf(WalkCol, out min, out max);
        }

        /// <summary>Where a deck's own colliders stand in its own space, all of them.</summary>
        internal static bool BoundsOf(Transform walk, out Vector3 min, out Vector3 max)
        {
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;
            bool any = false;
            if (walk == null)
            {
                return false;
            }

            // Inactive colliders are gathered and then passed over.
            foreach (Collider c in walk.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger || c == Refs.charController || !c.enabled
                    || !c.gameObject.activeInHierarchy)
                {
                    continue;
                }

                Bounds b = c.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The corners of each world box taken into walk space, so for a turned deck
                    // the box is larger than the colliders.
                    Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y,
                                                 (i & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 loc = walk.InverseTransformPoint(corner);
                    min = Vector3.Min(min, loc);
                    max = Vector3.Max(max, loc);
                    any = true;
                }
            }

            return any;
        }
        /// <summary>Along the boat, ship-local: of the two level axes, the one its bounds are longer along.</summary>
        protected Vector3 LongAxis()
        {
            // The frame's forward with her up taken out, or its up when forward lies nearly along
            // hers.
            Vector3 horiz = Flat(Vector3.forward).sqrMagnitude > 0.5f ? Flat(Vector3.forward).normalized
                                : Flat(Vector3.up).normalized;
            Vector3 cross = Vector3.Cross(_up, horiz);
            if (!LocalBounds(out Vector3 min, out Vector3 max))
            {
                return horiz;
            }

            float a = Mathf.Abs(Vector3.Dot(max - min, horiz));
            float b = Mathf.Abs(Vector3.Dot(max - min, cross));
            return a >= b ? horiz : cross;
        }

        /// <summary>
        /// Whether she is on the homestead while its scenes are still loading,
        /// so that she holds still and reads nothing until it settles.
        /// </summary>
        protected bool HomeLoading => Boat is HomeRefs && GameState.loadingScenes > 0;

        /// <summary>Whether an item is on her own deck - her own boat by what carries it, her own yard by its place.</summary>
        internal bool ItemIsMine(ShipItem i)
        {
            if (Boat is HomeRefs home)
            {
                return home.Sale != null && i.transform.IsChildOf(home.Sale.transform);
            }

            return i.currentActualBoat != null && GalroLinPlugin.BoatOf(i.currentActualBoat) == Boat;
        }
        /// <summary>As <see cref="ItemIsMine(ShipItem)"/>, for the boat an item names.</summary>
        internal bool ItemIsMine(Transform actualBoat)
        {
            if (Boat is HomeRefs home)
            {
                return home.Sale != null && actualBoat == home.Sale.transform;
            }

            return GalroLinPlugin.BoatOf(actualBoat) == Boat;
        }

        /// <summary>
        /// True when the player is on her own deck just now, with his spot in
        /// her deck's space. On the homestead: within its radius and not aboard
        /// a boat; in the world, aboard this very ship.
        /// </summary>
        protected bool PlayerAboard(out Vector3 pl)
        {
            pl = Vector3.zero;
            if (WalkCol == null || Refs.charController == null)
            {
                return false;
            }

            if (Boat is HomeRefs)
            {
                // On the homestead the player counts as aboard only while on no boat, and only
                // within its radius, level.
                if (GameState.currentBoat != null)
                {
                    return false;
                }

                pl = WalkCol.InverseTransformPoint(Refs.charController.transform.position);
                return Flat(pl).magnitude <= HomeRefs.Radius;
            }

            if (GalroLinPlugin.BoatOf(GameState.currentBoat) != Boat)
            {
                return false;
            }

            pl = WalkCol.InverseTransformPoint(Refs.charController.transform.position);
            return true;
        }

        /// <summary>A vector with its part along her up taken out.</summary>
        protected Vector3 Flat(Vector3 v) => v - _up * Vector3.Dot(v, _up);

        protected void Turn(Vector3 toward, float maxDeg)
        {
            Vector3 f = Flat(toward);
            // A heading with almost nothing level in it leaves her facing as she was.
            if (f.sqrMagnitude < 1e-6f)
            {
                return;
            }

            _fwd = Flat(Vector3.RotateTowards(_fwd, f.normalized, maxDeg * Mathf.Deg2Rad, 0f)).normalized;
        }

        /// <summary>Stands her where her deck says, and turns her the way she is going.</summary>
        protected void Place(float dt)
        {
            float height = Vector3.Dot(_pos, _up);
            // The shown height eases 1.5 m a second; with no time passed it snaps to hers.
            _shownH = dt > 0f ? Mathf.MoveTowards(_shownH, height, 1.5f * dt) : height;

            // Off the stairs her lean eases back to level at 110° a second.
            _pitch = dt > 0f ? Mathf.MoveTowards(_pitch, _flight != null ? _pitchWant : 0f, 110f * dt) : 0f;

            transform.localPosition = Flat(_pos) + _up * _shownH;
            transform.localRotation = Quaternion.LookRotation(_fwd, _up) * Quaternion.AngleAxis(-_pitch, Vector3.right);
        }

        protected bool AnimIs(string n) => _anim.GetCurrentAnimatorStateInfo(0).IsName(n);

        /// <summary>Sets the state her Animator drives from.</summary>
        protected void SetState(int s)
        {
            // The Animator is only told of a change.
            if (s == _state)
            {
                return;
            }

            _state = s;
            _anim.SetInteger("State", s);
        }
    }
}
