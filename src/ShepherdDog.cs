/*
 * Runs a dog that lives on a ship's deck in ship-local coordinates. Make builds her under the hull
 * and places her. Each frame Update picks what she wants from a fixed priority: starving, then
 * pirate stage, then severe storm, then petting, then her command. It walks her toward any goal
 * along the deck map and feeds the animator its state and walk speed. Shared flags such as _atEnd,
 * _pose, _stayHeld and _atSpot link the Want methods with the stepping code. LateUpdate and the
 * voice methods add shivering, petting moves, sounds and a floating command board, whose plates
 * call back into Give, MarkSleepSpot and GetPetted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace GalroLin
{
    /// <summary>
    /// The shepherd lives as a GameObject parented to the boat, under the boat's model
    /// object. Her pose is stored as ship-local coordinates, so she stays where she is on
    /// deck whatever the ship does, and she aligns to the deck's up direction.
    /// </summary>
    internal class ShepherdDog : DeckWalker
    {
        /// <summary>
        /// State ids. Each is sent to the animator's "State" integer and used as an index into
        /// StateNames, so the two must stay in the same order: Sit plays "Guard", Lie plays
        /// "AlertRelaxed", Curl plays "Sleep" and Brace plays "BraceWalk".
        /// </summary>
        private const int Idle = 0;
        private const int Walk = 1;
        private const int Sit = 2;
        private const int Lie = 3;
        private const int Curl = 4;
        private const int Protect = 5;
        private const int Sentry = 6;
        private const int Trot = 7;
        private const int Brace = 8;
        private const int Defend = 9;

        /// <summary>
        /// The current command. Clock switches it between Sleep and Free, and WantStay turns it to
        /// Free when her stay time runs out.
        /// </summary>
        internal Command Cmd;
        /// <summary>
        /// Read every frame: 1 gives Sentry and a growl, 2 gives Protect and a snarl, and 3 gives
        /// Defend or a trot to your side.
        /// </summary>
        internal int PirateStage;
        /// <summary>
        /// A world-space point. Update converts it with InverseTransformPoint so she can turn
        /// toward it in ship-local space.
        /// </summary>
        internal Vector3 ThreatPos;

        /// <summary>
        /// The fraction of walking speed used on stairs. It sets both ClimbSpeed and the animation
        /// speed during a stair flight.
        /// </summary>
        private const float StairPace = 0.8f;

        /// <summary>
        /// Static, so every shepherd shares one deck map per boat. HereCheck looks a boat's map up
        /// here directly.
        /// </summary>
        private static readonly Dictionary<BoatRefs, DeckMap> Maps = new Dictionary<BoatRefs, DeckMap>();
        protected override Dictionary<BoatRefs, DeckMap> MapStore { get { return Maps; } }

        protected override float ClimbSpeed { get { return Speed * StairPace; } }

        /// <summary>
        /// The square root of Growth. For example, growth 0.25 gives 0.5, which halves every gait
        /// speed and doubles a grown voice's pitch in UpdateVoice.
        /// </summary>
        private float GrowthScale
        {
            get { return P != null ? Mathf.Sqrt(P.Growth) : 1f; }
        }
        private float Speed
        {
            // The setting is clamped to 0.3..2.5 m/s before scaling. With the default 0.8 and
            // growth 0.64, she walks at 0.8 × 0.8 = 0.64 m/s.
            get { return Mathf.Clamp(P != null ? P.WalkSpeed.Value : 0.8f, 0.3f, 2.5f) * GrowthScale; }
        }
        private float TrotSpeed
        {
            // The trot setting is clamped to 0.5..3.5 m/s and then scaled by growth, the same way
            // as Speed.
            get { return Mathf.Clamp(P != null ? P.TrotSpeed.Value : 1.45f, 0.5f, 3.5f) * GrowthScale; }
        }
        /// <summary>
        /// The storm gait is 55% of her walk. At Speed 0.8 that is 0.44 m/s.
        /// </summary>
        private float BraceSpeed { get { return Speed * 0.55f; } }

        /// <summary>The walk animation's own pace, 0.525 m/s.</summary>
        private const float BaseWalk = 0.525f;
        /// <summary>The travelling gait she walks the route to the spot with, 1.29 m/s.</summary>
        private const float BaseTrot = 1.29f;
        /// <summary>The low gait in a storm, 0.375 m/s.</summary>
        private const float BaseBrace = 0.375f;

        /// <summary>
        /// The distance to you beyond which she trots rather than walks, clamped to 2..30 m.
        /// </summary>
        private float TrotAt
        {
            get { return Mathf.Clamp(P != null ? P.TrotDistance.Value : 5f, 2f, 30f); }
        }
        /// <summary>
        /// How close heel keeps her, clamped to 0.8..6 m.
        /// </summary>
        private float Follow
        {
            get { return Mathf.Clamp(P != null ? P.FollowDistance.Value : 1.4f, 0.8f, 6f); }
        }

        /// <summary>
        /// Blend-shape index, or -1 when the mesh has no such shape. LateUpdate writes the shape
        /// only when the index is 0 or more.
        /// </summary>
        private int _iHackles = -1;
        /// <summary>
        /// False while she is hidden below. Update then does nothing but wait for your feet to be
        /// on deck.
        /// </summary>
        private bool _placed = true;

        /// <summary>
        /// Animator state names, indexed by the state constants. They are used with Play when she
        /// is made or her model is swapped.
        /// </summary>
        private static readonly string[] StateNames = { "Idle", "Walk", "Guard", "AlertRelaxed", "Sleep", "Protect", "Sentry", "Trot", "BraceWalk", "Defend" };

        /// <summary>
        /// Seconds spent on Stay, counted only while you are aboard. Give resets it.
        /// </summary>
        private float _stayTime = 0f;
        /// <summary>
        /// Flat distance in metres within which the Pet plate works.
        /// </summary>
        private const float PetReach = 2.5f;
        /// <summary>
        /// When Rest next switches between its two poses.
        /// </summary>
        private float _poseUntil = 0f;

        /// <summary>
        /// The ship-local spot she is wandering to while Free, or null while she rests.
        /// </summary>
        private Vector3? _wanderGoal;
        /// <summary>
        /// Set when a route ends short of its goal or stepping fails eight times in a row.
        /// WantStay, WantSleep, WantFree and WantShelter all treat it as having arrived, then clear
        /// it.
        /// </summary>
        private bool _atEnd;
        /// <summary>
        /// The deadline, 45 s after a wander spot is picked, when WantFree settles wherever she is.
        /// </summary>
        private float _wanderGiveUp;
        /// <summary>
        /// When her Free rest ends and a new spot is looked for.
        /// </summary>
        private float _wanderRestUntil = 0f;
        /// <summary>
        /// The pose held while resting between wanders: Idle, Sit or Lie.
        /// </summary>
        private int _restPose = Idle;
        /// <summary>
        /// Whether the current wander walk is taken at a trot.
        /// </summary>
        private bool _wanderTrot;
        /// <summary>
        /// The last time you were with her. Waiting measures the wait from it, so its poses restart
        /// whenever you come back aboard.
        /// </summary>
        private float _waitSince;
        /// <summary>
        /// Keeps the heel trot going until she is well inside TrotAt. See WantHeel.
        /// </summary>
        private bool _trotting;

        /// <summary>
        /// True once she is at her sleep spot, or has none. While false, WantSleep walks her there.
        /// </summary>
        private bool _atSpot;
        /// <summary>
        /// Set during any pirate stage. The first calm frame afterward clears it and resets the
        /// spot flags.
        /// </summary>
        private bool _fought;
        /// <summary>
        /// Where Stay holds her: the place she stood when told, or when she came on deck.
        /// </summary>
        private Vector3 _stayAt;

        // When the sea readings are next logged.
        private float _seaLogAt;

        // Shelter in the storm.
        private bool _shelterSet;
        /// <summary>
        /// True once she has reached her storm shelter, or has nowhere to go.
        /// </summary>
        private bool _inShelter;
        /// <summary>
        /// Whether a reachable shelter point was found in _shelterAt.
        /// </summary>
        private bool _hasShelter;
        /// <summary>
        /// Ship-local point she braces toward in a severe storm.
        /// </summary>
        private Vector3 _shelterAt;

        /// <summary>
        /// The trigger box you click her with. It is resized to her pose by SizeBox.
        /// </summary>
        private BoxCollider _box;
        /// <summary>
        /// The command board, built on first use by BuildBoard.
        /// </summary>
        private GameObject _board;
        /// <summary>
        /// When the open board closes by itself: 15 s after it is opened.
        /// </summary>
        private float _boardUntil;

        /// <summary>
        /// Builds the holder under the boat model, or the boat when there is no model. Puts the
        /// instantiated model inside, wires the boat references and places her at a saved spot,
        /// beside you, or hidden until you board. TakeModel runs before _anim is used, and _up is
        /// set ahead of the placement calls.
        /// </summary>
        internal static ShepherdDog Make(GameObject prefab, BoatRefs boat, Vector3? at, Vector3? fwd, Command cmd)
        {
            Transform hull = boat.boatModel != null ? boat.boatModel : boat.transform;
            GameObject holder = new GameObject("GalroLin shepherd");
            holder.transform.SetParent(hull, false);
            Vector3 scale = hull.lossyScale;
            // Any hull scale more than 0.01 off 1 on an axis is cancelled on the holder. A hull
            // scaled 2 gives a holder at 0.5, so she keeps her own size.
            if (Mathf.Abs(scale.x - 1f) > 0.01f || Mathf.Abs(scale.y - 1f) > 0.01f || Mathf.Abs(scale.z - 1f) > 0.01f)
                holder.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

            GameObject model = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            model.name = "Aestrin Shepherd";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            model.transform.localScale = Vector3.one * (GalroLinPlugin.Instance != null ? GalroLinPlugin.Instance.SizeNow : 1f);

            ShepherdDog dog = holder.AddComponent<ShepherdDog>();
            dog.Boat = boat;
            dog.WorldBoat = hull;
            dog.WalkCol = boat.walkCol;
            dog.Cmd = cmd;
            dog.TakeModel(model, prefab);

            // World up expressed in the walk collider's local space, or the hull's when there is
            // no walk collider.
            Vector3 up = dog.WalkCol != null ? dog.WalkCol.InverseTransformDirection(Vector3.up) : hull.InverseTransformDirection(Vector3.up);
            dog._up = up.normalized;
            dog._waitSince = Time.time;

            string where;
            Vector3 pl;
            if (at.HasValue)
            {
                dog._pos = dog.Settle(at.Value, 0.5f, 2.5f);
                where = "at her place";
            }
            else if (dog.PlayerAboard(out pl))
            {
                dog._pos = dog.BesidePlayer(pl);
                where = "beside you";
            }
            else
            {
                // Hidden: the model is switched off here, and the click box is disabled below,
                // until Update sees you on deck.
                dog._placed = false;
                model.SetActive(false);
                where = "below, out of sight, until you board";
            }

            // Facing falls back from the given direction, to LongAxis, to local forward, to local
            // right. Each is flattened, and a result under 1e-6 in squared length counts as lying
            // along up and is skipped.
            dog._fwd = dog.Flat(fwd.HasValue ? fwd.Value : dog.LongAxis());
            if (dog._fwd.sqrMagnitude < 1e-06f) dog._fwd = dog.Flat(Vector3.forward);
            if (dog._fwd.sqrMagnitude < 1e-06f) dog._fwd = dog.Flat(Vector3.right);
            dog._fwd.Normalize();
            // The shown height starts equal to her real height along up, so the first Place starts
            // where she stands.
            dog._shownH = Vector3.Dot(dog._pos, dog._up);
            dog.Place(0f);

            // Sleep starts her lying, Stay starts her sitting, and anything else starts her idle.
            int state = cmd == Command.Sleep ? Lie : cmd == Command.Stay ? Sit : Idle;
            // Only a Sleep loaded at a saved place counts as already at her spot. Otherwise
            // WantSleep first walks her to the spot.
            dog._atSpot = cmd == Command.Sleep && at.HasValue;
            dog._stayAt = dog._pos;
            if (dog._anim != null)
            {
                dog._anim.SetInteger("State", state);
                // The clip starts at a random normalized time.
                dog._anim.Play(StateNames[state], 0, UnityEngine.Random.value);
                dog._state = state;
            }
            dog.MakeClickBox();
            dog._box.enabled = dog._placed;
            dog.MakeVoice();
            GalroLinPlugin.Log.LogInfo("GalroLin: she is aboard the " + dog.BoatName + " " + where + " (ship-local " + dog._pos.ToString("F2") + ", told '" + cmd.ToString() + "'"
                + (dog.WalkCol != null ? ", walking on '" + dog.WalkCol.name + "'" : ", NO WALK COPY: she cannot move")
                + (scale != Vector3.one ? ", hull scale " + scale.ToString("F3") : "") + ").");
            return dog;
        }

        /// <summary>
        /// Writes "2|scene|px|py|pz|fx|fy|fz|command|placed|food|boughtDay". It returns null when
        /// there is no boat or the boat has no save object. Food defaults to 100 and the bought day
        /// to -1 when P is null.
        /// </summary>
        internal string SaveString()
        {
            if (Boat == null) return null;
            SaveableObject save = GalroLinPlugin.SaveObjectOf(Boat);
            if (save == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the " + BoatName + " has no save number - she cannot be kept in the save.");
                return null;
            }
            // "0.###" in the invariant culture gives at most three decimals, drops trailing zeros
            // and always uses a dot. For example, 1.23456 becomes "1.235" and 2.5 stays "2.5".
            Func<float, string> num = v => v.ToString("0.###", CultureInfo.InvariantCulture);
            return "2|" + save.sceneIndex.ToString(CultureInfo.InvariantCulture)
                + "|" + num(_pos.x) + "|" + num(_pos.y) + "|" + num(_pos.z)
                + "|" + num(_fwd.x) + "|" + num(_fwd.y) + "|" + num(_fwd.z)
                + "|" + Cmd.ToString()
                + "|" + (_placed ? "1" : "0")
                + "|" + num(P != null ? P.Food : 100f)
                + "|" + (P != null ? P.BoughtDay : -1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One frame in this order: pause check, hidden wait, deck check every 2 s, a pending call,
        /// map and sea and clock, a stair flight, choosing want and goal, stepping, facing, then
        /// animator, placing, voice and click box.
        /// </summary>
        private void Update()
        {
            if (WorldBoat == null || _anim == null) return;
            float dt = Time.deltaTime;
            // A zero delta means the game is paused: her sounds are paused and nothing moves.
            if (dt <= 0f) { HushVoice(true); return; }
            HushVoice(false);

            Vector3 pl;
            bool aboard = PlayerAboard(out pl);

            // Not yet on deck: she comes up beside you once you are aboard.
            if (!_placed)
            {
                // She comes up beside you only once your feet are on deck.
                if (aboard && FeetOnDeck(pl)) { _pos = BesidePlayer(pl); ComeOnDeck("beside you"); }
                return;
            }

            // Every couple of seconds: with no deck under her, or well above you with no
            // way down, she is brought to you.
            if (aboard && WalkCol != null && !GameState.onRatlines && Time.time >= _deckCheckAt && !HomeLoading)
            {
                _deckCheckAt = Time.time + 2f;
                Vector3 floor; string bad = null;
                Vector3 feet = PlayerFeet();
                // The gap compares H of her position with H of your feet. At 4 m with a ready map
                // and no route, she is brought to you. At 4 m with no map nothing happens, because
                // without a map only a gap over 6 m counts.
                float gap = H(_pos) - H(feet);
                if (!Ground(_pos, out floor)) bad = "no deck under her";
                else if (gap > 3f)
                {
                    bool way;
                    if (_map != null && _map.Ready) _map.Route(_pos, feet, out way);
                    else way = false;
                    if (!way && (gap > 6f || (_map != null && _map.Ready)))
                        bad = gap.ToString("F1") + " m above you with no way down";
                }
                if (bad != null)
                {
                    GalroLinPlugin.Log.LogWarning("GalroLin: " + bad + " at ship-local " + _pos.ToString("F2") + " - she comes to you.");
                    // The old route and stair flight are dropped, so she does not carry on along a
                    // path from her previous place.
                    _pos = BesidePlayer(pl); _route = null; _flight = null;
                    ComeOnDeck("beside you (" + bad + ")");
                }
            }

            // A pending call waits here each frame until HereCheck can judge it. It is dropped
            // when you leave the ship.
            if (_here)
            {
                if (aboard) HereCheck(pl);
                else _here = false;
            }

            // Passes true on the first frame you are back aboard.
            if (aboard) EnsureMap(!_wasAboard);
            _wasAboard = aboard;
            SenseSea(dt);
            Clock();

            Vector3? goal = null;
            // Cleared every frame. Only WantShelter sets it again.
            _shiver = false;
            bool hungry = P != null && P.Starved;
            // While she is on a stair flight, nothing else is decided. Animation speed is the
            // stair speed over the walk clip's pace over her size: at Speed 0.8 and size 1 that is
            // 0.64 / 0.525 ≈ 1.22.
            if (_flight != null)
            {
                ClimbStairs(dt);
                SetState(Walk);
                _anim.SetFloat("WalkSpeed", Speed * StairPace / BaseWalk / (P != null ? P.SizeNow : 1f));
                Place(dt);
                UpdateVoice(hungry, aboard, dt);
                return;
            }
            int want;
            // Hunger outranks everything. Her shelter is cleared so it is chosen afresh next
            // storm.
            if (hungry)
            {
                want = Curl;
                ClearShelter();
            }
            else if (PirateStage > 0)
            {
                // Refreshed on every pirate frame. The growl note comes back only after 60 s
                // without pirates.
                _calmSince = Time.time;
                _fought = true;
                ClearShelter();
                if (!_growled && aboard)
                {
                    _growled = true;
                    if (P != null) GalroLinPlugin.Note(P.Called + " growls at the ship bearing down on you.");
                }
                // Stage 1 gives Sentry. Stage 2, or any stage with you off the ship, gives
                // Protect. Stage 3 with you aboard follows the rule below.
                if (PirateStage == 1) want = Sentry;
                else if (PirateStage == 2 || !aboard) want = Protect;
                else
                {
                    // Defending: she runs to you when you are further off and stands by you
                    // when you are close. The range is tighter while she is moving, so she
                    // does not stop and start at its edge.
                    float dist = Flat(pl - _pos).magnitude;
                    bool walking = IsGait(_state);
                    // Example: at 2 m from you she keeps trotting if already moving (2 > 1.6), but
                    // stays in Defend if standing (2 < 2.2).
                    if (dist > (walking ? 1.6f : 2.2f) && Time.time >= _blockedUntil)
                    {
                        want = Trot;
                        goal = PlayerFeet();
                    }
                    else want = Defend;
                }
            }
            else
            {
                // After a minute of calm the growl is noted again next time.
                if (Time.time - _calmSince > 60f) _growled = false;
                // After pirates, her spot, route memory and pose are reset. _stayHeld false makes
                // WantStay walk her back to her stay spot.
                if (_fought) { _fought = false; _atSpot = false; _atEnd = false; _pose = -1; _blockedUntil = 0f; _stayHeld = false; }
                // A severe storm outranks petting and commands.
                if (_severe) want = WantShelter(aboard, out goal);
                else if (aboard && Time.time < _petUntil)
                {
                    ClearShelter();
                    want = Lie;
                }
                else
                {
                    ClearShelter();
                    switch (Cmd)
                    {
                        case Command.Stay: want = WantStay(aboard, dt, out goal); break;
                        case Command.Sleep: want = WantSleep(aboard, out goal); break;
                        case Command.Free: want = WantFree(aboard, pl, out goal); break;
                        default: want = WantHeel(aboard, pl, out goal); break;
                    }
                }
            }

            // A goal she was just blocked from is not walked to for a while.
            if (IsGait(want) && goal.HasValue && Time.time < _blockedUntil)
            {
                want = PirateStage == 3 ? Defend : Idle;
                goal = null;
            }

            // She moves only with a goal, a walk collider and you aboard. Otherwise the other
            // branch drops her gait and route.
            if (IsGait(want) && goal.HasValue && WalkCol != null && aboard)
            {
                // Speed handed to Step: the storm gait, the trot, or the walk.
                _stepSpeed = want == Brace ? BraceSpeed : want == Trot ? TrotSpeed : Speed;
                Vector3 target = goal.Value;
                // Arrival radius for a direct step, narrowed below when following a route.
                float arrive = 0.55f;
                bool reached = false;
                // With a deck map she follows a route round walls and up or down stairs.
                bool routed = false, stairs = false;
                if (_map != null && _map.Ready)
                {
                    // RouteTarget gives the waypoint to head for.
                    routed = RouteTarget(goal.Value, out target);
                    stairs = routed && StairsAhead();
                    // The route ran out within 0.35 m of its last point without reaching the goal.
                    // She stops and _atEnd marks the goal as reached, so the Want method settles
                    // her there instead of retrying forever.
                    if (routed && !_routeReached && _wp >= _route.Count - 1
                        && Flat(_route[_route.Count - 1] - _pos).magnitude < 0.35f)
                    { want = PirateStage == 3 ? Defend : Idle; _atEnd = true; }
                    // Arrival radius is the distance to the waypoint plus 0.15, clamped to
                    // 0.25..0.55. A waypoint 0.05 m off gives 0.25, and one 1 m off gives 0.55.
                    arrive = Mathf.Clamp(Flat(target - _pos).magnitude + 0.15f, 0.25f, 0.55f);
                }
                if (IsGait(want))
                {
                    // She steps only once the animator is in a gait clip. Until then, standing
                    // idle, she turns toward the target at 140° per second.
                    if (InGait())
                    {
                        // When she is making no headway, GiveWayUp handles it and she stands this
                        // frame.
                        if (NoHeadway())
                        {
                            GiveWayUp(routed, target);
                            want = PirateStage == 3 ? Defend : Idle;
                        }
                        else if (stairs) BeginStairs();
                        else if (Step(target, dt, arrive, routed)) _stepFails = 0;
                        else
                        {
                            if (routed)
                            {
                                // With a route, the map is shut 0.25 m ahead in her direction for
                                // 15 s and replanned at once, with a short 0.5 s block. Without a
                                // route she is blocked for 2 s.
                                _map.Shut(_pos + Flat(target - _pos).normalized * 0.25f, 15f);
                                _replanAt = 0f;
                                _blockedUntil = Time.time + 0.5f;
                            }
                            else _blockedUntil = Time.time + 2f;
                            _stepFails++;
                            // Eight failed steps in a row count as the end of the way, and _atEnd
                            // makes the Want method settle her.
                            if (_stepFails >= 8) { _stepFails = 0; _atEnd = true; }
                            want = PirateStage == 3 ? Defend : Idle;
                        }
                    }
                    else if (AnimIs("Idle")) Turn(target - _pos, 140f * dt);
                }
            }
            else
            {
                // A gait with no walkable goal becomes lying down in rough weather, or standing.
                if (IsGait(want))
                    want = _rough ? Lie : Idle;
                _route = null;
                if (_line != null && _line.enabled) _line.enabled = false;
                // At heel and standing idle, she turns to watch you.
                if (PirateStage == 0 && want == Idle && aboard && Cmd == Command.Heel && !_severe && AnimIs("Idle"))
                    Turn(pl - _pos, 90f * dt);
            }

            // On guard and not walking, she faces the threat.
            if (PirateStage > 0 && !hungry && !IsGait(want) && (AnimIs("Sentry") || AnimIs("Protect") || AnimIs("Defend") || AnimIs("Idle")))
                Turn(WorldBoat.InverseTransformPoint(ThreatPos) - _pos, 120f * dt);

            // While she is calling for you she sits up rather than lying down.
            if (_callUntil > Time.time && !aboard && !hungry && PirateStage == 0 && !_rough && !_severe && (want == Lie || want == Curl)) want = Sit;

            SetState(want);
            float size = P != null ? P.SizeNow : 1f;
            // Clip speed is her real speed over the clip's own pace over her size. A 1.45 m/s trot
            // at size 1 plays at 1.45 / 1.29 ≈ 1.12.
            _anim.SetFloat("WalkSpeed", (want == Brace ? BraceSpeed / BaseBrace : want == Trot ? TrotSpeed / BaseTrot : Speed / BaseWalk) / size);
            Place(dt);

            UpdateVoice(hungry, aboard, dt);

            // The click box is refitted to her pose twice a second.
            if (Time.time >= _boxAt) { _boxAt = Time.time + 0.5f; SizeBox(); }
        }
        internal bool Defending { get { return PirateStage == 3; } }

        // The gaits: walk, trot and the low storm walk.
        private static bool IsGait(int s) { return s == Walk || s == Trot || s == Brace; }

        // Memory for the rest logic, which runs every frame.
        private int _pose = -1;
        private float _callUntil;
        private float _deckCheckAt;
        private float _boxAt;
        private float _calmSince;
        private bool _growled;
        private bool _stayHeld = true;

        /// <summary>
        /// Reads the animator's playing clip, not _state, so it stays false until the transition
        /// into a gait has happened.
        /// </summary>
        private bool InGait()
        {
            return AnimIs("Walk") || AnimIs("Trot") || AnimIs("BraceWalk");
        }

        /// <summary>
        /// Rough weather always gives the storm gait, even when she is far off.
        /// </summary>
        private int Gait(bool far)
        {
            return _rough ? Brace : far ? Trot : Walk;
        }

        /// <summary>Standing at first, then lying down, and asleep after a long wait in calm weather.</summary>
        private int Waiting()
        {
            // Calm: Idle for the first 10 s, then Lie, then Curl from 180 s. Rough: Lie
            // throughout. For example, a 200 s wait in calm weather gives Curl.
            float wait = Time.time - _waitSince;
            if (wait < 10f) return _rough ? Lie : Idle;
            return wait >= 180f && !_rough ? Curl : Lie;
        }

        /// <summary>Settles into one of two rest poses and holds it, switching now and then.</summary>
        private int Rest(int a, int b, float minS, float maxS)
        {
            // A _pose other than a or b, such as the -1 that resets set, starts on a. After that
            // it flips each time a random hold between minS and maxS seconds runs out.
            if (_pose != a && _pose != b) { _pose = a; _poseUntil = Time.time + UnityEngine.Random.Range(minS, maxS); }
            else if (Time.time >= _poseUntil) { _pose = _pose == a ? b : a; _poseUntil = Time.time + UnityEngine.Random.Range(minS, maxS); }
            return _pose;
        }

        private int WantHeel(bool aboard, Vector3 pl, out Vector3? goal)
        {
            goal = null;
            // With you off the ship she waits where she is.
            if (!aboard) { _trotting = false; return Waiting(); }
            _waitSince = Time.time;
            float dist = Flat(pl - _pos).magnitude;
            // A height difference over 0.7 between you and her adds 3 m to the distance.
            if (Mathf.Abs(H(PlayerFeet()) - H(_pos)) > 0.7f) dist += 3f; // on another deck counts as further off
            // She starts after you beyond Follow + 0.7 and keeps walking until within Follow +
            // 0.15. With Follow 1.4 she starts past 2.1 m and stops at 1.55 m.
            if ((IsGait(_state) ? dist > Follow + 0.15f : dist > Follow + 0.7f) && Time.time >= _blockedUntil)
            {
                // She starts trotting past TrotAt and keeps trotting until within 60% of it. With
                // TrotAt 5 she starts above 5 m and drops to a walk at 3 m.
                _trotting = _trotting ? dist > TrotAt * 0.6f : dist > TrotAt;
                goal = PlayerFeet();
                return Gait(_trotting);
            }
            _trotting = false;
            return _rough ? Lie : Idle;
        }

        /// <summary>Stay means held: if she is off her spot she walks back to it, and from there
        /// she sits, then lies down, then sleeps, until her stay time runs out.</summary>
        private int WantStay(bool aboard, float dt, out Vector3? goal)
        {
            goal = null;
            if (aboard) _stayTime += dt;
            // Her allowed stay, in seconds. 20 minutes gives 1200.
            float max = (P != null ? P.StayMinutesNow : 20f) * 60f;

            // Past the limit she is set Free and wanders from where she is.
            if (_stayTime > max)
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: she has stayed long enough and gives it up.");
                SetFree();
                return Idle;
            }
            // While not held she walks back to _stayAt. With you off the ship she is put there
            // directly, and _atEnd or being within 0.4 m flat and 0.6 in height counts as
            // arriving.
            if (!_stayHeld)
            {
                if (!aboard) { _pos = _stayAt; _shownH = H(_pos); _stayHeld = true; }
                else if (_atEnd || (Flat(_stayAt - _pos).magnitude < 0.4f && Mathf.Abs(H(_stayAt) - H(_pos)) < 0.6f)) { _stayHeld = true; _atEnd = false; }
                else { goal = _stayAt; return Gait(false); }
            }
            // In calm weather: sit for the first 3 minutes, switch between sit and lie until 10
            // minutes, then between lie and curl.
            if (_rough) return Lie;
            if (_stayTime < 180f) return Sit;
            if (_stayTime < 600f) return Rest(Sit, Lie, 40f, 120f);
            return Rest(Lie, Curl, 60f, 180f);
        }

        /// <summary>Lets her off on her own: wandering between spots on deck and resting in them.</summary>
        private void SetFree()
        {
            // Clears the wander and pose state. The first wander comes after a random 5..25 s
            // rest.
            Cmd = Command.Free;
            _pose = -1;
            _wanderGoal = null;
            _atEnd = false;
            _waitSince = Time.time;
            _wanderRestUntil = Time.time + UnityEngine.Random.Range(5f, 25f);
            _restPose = Idle;
        }

        private int WantSleep(bool aboard, out Vector3? goal)
        {
            goal = null;
            // With no sleep spot she sleeps where she is. With one she walks there, trotting only
            // when it is more than twice TrotAt away, or is put there when you are off the ship.
            if (!_atSpot)
            {
                Vector3 spot;
                if (P == null || !P.SleepSpot(Boat, out spot)) { _atSpot = true; }
                else if (!aboard) { _pos = spot; _shownH = H(_pos); _atSpot = true; }
                else if (_atEnd || (Flat(spot - _pos).magnitude < 0.4f && Mathf.Abs(H(spot) - H(_pos)) < 0.6f)) { _atSpot = true; _atEnd = false; }
                else { goal = spot; return Gait(Flat(spot - _pos).magnitude > TrotAt * 2f); }
            }
            // Rough weather keeps her lying. Otherwise she switches between lie and curl every
            // 2..6 minutes.
            return _rough ? Lie : Rest(Lie, Curl, 120f, 360f);
        }

        private int WantFree(bool aboard, Vector3 pl, out Vector3? goal)
        {
            goal = null;
            // With you off the ship, any wander spot is dropped and she waits.
            if (!aboard) { _wanderGoal = null; return Waiting(); }
            _waitSince = Time.time;

            if (_wanderGoal.HasValue)
            {
                // Walked there, or gave up on the spot as unreachable: settled either way.
                if (Flat(_wanderGoal.Value - _pos).magnitude < 0.4f || _atEnd || Time.time >= _wanderGiveUp)
                {
                    _wanderGoal = null;
                    _atEnd = false;
                    _wanderRestUntil = Time.time + UnityEngine.Random.Range(30f, 150f);
                    float r = UnityEngine.Random.value;
                    _restPose = r < 0.34f ? Idle : r < 0.67f ? Sit : Lie;
                }
                else { goal = _wanderGoal; return Gait(_wanderTrot); }
            }
            else if (Time.time >= _wanderRestUntil)
            {
                // Now and then a spot near you, otherwise one near her.
                _wanderRestUntil = Time.time + 20f; // with no spot found, try again in twenty seconds
                if (_map != null && _map.Ready)
                {
                    Vector3 spotw;
                    // A 30% chance of a spot 0.9..2.6 m from your feet, otherwise one 1.5..8 m
                    // from her.
                    bool near = UnityEngine.Random.value < 0.3f;
                    bool got = near ? _map.RandomSpot(PlayerFeet(), 0.9f, 2.6f, out spotw)
                                    : _map.RandomSpot(_pos, 1.5f, 8f, out spotw);
                    if (got)
                    {
                        _wanderGoal = spotw;
                        _wanderGiveUp = Time.time + 45f;
                        _atEnd = false;
                        // Only a spot near you is trotted to, and only when you are farther off
                        // than TrotAt.
                        _wanderTrot = near && Flat(pl - _pos).magnitude > TrotAt;
                        goal = spotw;
                        return Gait(_wanderTrot);
                    }
                }
            }
            // While resting, rough weather makes her lie whatever pose was drawn.
            return _rough ? Lie : _restPose;
        }

        // -- night ---------------------------------------------------------------

        /// <summary>Bedtime and morning, read off the sun's clock: left to herself she goes to
        /// sleep at night, and from sleep she is up and about at her waking hour.</summary>
        private const float BedHour = 21f;

        /// <summary>
        /// -1 marks that no hour has been read yet.
        /// </summary>
        private float _lastHour = -1f;
        /// <summary>
        /// Compares this frame's sun hour with the last. A Sleep command ends only when the wake
        /// hour is crossed, so with wake at 6 a Sleep given at noon holds until the next morning.
        /// Free turns into Sleep at any hour from 21 until the wake hour. Heel and Stay are never
        /// changed here.
        /// </summary>
        private void Clock()
        {
            if (Sun.sun == null) return;
            float now = Sun.sun.localTime;
            float wake = P != null ? P.WakeHour.Value : 6f;
            // The first reading only records the hour, so loading at dawn does not count as a
            // crossing.
            if (_lastHour >= 0f)
            {
                if (Cmd == Command.Sleep && _lastHour < wake && now >= wake)
                {
                    GalroLinPlugin.Log.LogInfo("GalroLin: the sun is up and so is she.");
                    SetFree();
                }
                else if (Cmd == Command.Free && (now >= BedHour || now < wake))
                {
                    Cmd = Command.Sleep;
                    _atSpot = false; _atEnd = false; _pose = -1; _wanderGoal = null;
                }
            }
            _lastHour = now;
        }

        /// <summary>
        /// When LogReadings is on, logs the sea, weather and her state at most once every 5 s.
        /// </summary>
        protected override void SeaRead(float heave, string weather, float lerp)
        {
            if (P.LogReadings.Value && Time.time >= _seaLogAt)
            {
                _seaLogAt = Time.time + 5f;
                GalroLinPlugin.Log.LogInfo("GalroLin readings: tilt " + _tilt.ToString("F1") + ", peak " + _tiltPeak.ToString("F1") + ", heave " + heave.ToString("F2") + " m, weather " + weather + " " + lerp.ToString("F2") + ", rain " + GameState.rainIntensity.ToString("F2") + ", wind " + Wind.currentWind.magnitude.ToString("F1") + " -> rough " + _rough + ", severe " + _severe + "; pirates " + PirateStage + ", food " + P.Food.ToString("F0") + ", told " + Cmd.ToString() + ", state " + _state + ", age " + P.AgeDays + " of " + P.YearDays + ", phase " + P.Phase + ", size " + P.SizeNow.ToString("F2"));
            }
        }

        /// <summary>
        /// A severe storm sends her to shelter and keeps her there: her sleep spot if she can
        /// walk to it, otherwise the nearest place under a deck or in the lee of a wall within
        /// reach. There she lies down and shivers.
        /// </summary>
        private int WantShelter(bool aboard, out Vector3? goal)
        {
            // The first severe-storm frame picks a shelter once. She braces toward it and curls up
            // there, shivering, until ClearShelter resets it.
            goal = null;
            if (!_shelterSet)
            {
                _shelterSet = true; _inShelter = false; _atEnd = false; _hasShelter = false;
                _shelterAt = _pos; _wanderGoal = null;
                // Her own sleep spot is the shelter she is taught.
                Vector3 spot;
                if (P != null && P.SleepSpot(Boat, out spot)) { _shelterAt = spot; _hasShelter = true; }
                // Otherwise, or if she has no way to it, the nearest shelter she can walk to.
                if (aboard && _map != null && _map.Ready)
                {
                    bool under;
                    bool way = false;
                    // A sleep spot with no route to it is not used as the shelter.
                    if (_hasShelter) { _map.Route(_pos, _shelterAt, out way); if (!way) _hasShelter = false; }
                    if (!_hasShelter)
                    {
                        // The nearest shelter within 40 m by the deck map. The out flag says
                        // whether it is under a deck or the lee of a wall.
                        _hasShelter = _map.Shelter(_pos, 40f, out _shelterAt, out under);
                        GalroLinPlugin.Log.LogInfo("GalroLin: the storm sends her to " + (_hasShelter ? (under ? "shelter under a deck" : "the lee of a wall") + " at " + _shelterAt.ToString("F1") : "ground she cannot leave: nowhere better in reach") + ".");
                    }
                }
                if (aboard && P != null) GalroLinPlugin.Note(P.Called + " whines and heads for shelter.");
            }

            if (!_inShelter)
            {
                // With nowhere to go she shelters where she stands. With you off the ship she is
                // put at the shelter directly.
                if (!_hasShelter) _inShelter = true;
                else if (!aboard) { _pos = _shelterAt; _shownH = H(_pos); _inShelter = true; }
                else if (_atEnd || (Flat(_shelterAt - _pos).magnitude < 0.4f && Mathf.Abs(H(_shelterAt) - H(_pos)) < 0.6f)) { _inShelter = true; _atEnd = false; }
                else { goal = _shelterAt; return Brace; }
            }
            _shiver = _inShelter; // she shivers once she is in shelter
            return Curl;
        }

        /// <summary>
        /// The storm ending, or her being called away from shelter: she goes back to what she
        /// was told, walking back to her spot if she has one.
        /// </summary>
        private void ClearShelter()
        {
            // Does nothing unless a shelter was chosen. Otherwise it sends her back toward her
            // sleep spot and stay spot by clearing _atSpot and _stayHeld.
            if (!_shelterSet) return;
            _shelterSet = false;
            _inShelter = false;
            _atSpot = false;
            _atEnd = false;
            _pose = -1;
            _stayHeld = false;
        }

        /// <summary>
        /// ToggleBoard refuses to open while this is true.
        /// </summary>
        internal bool Sheltering { get { return _severe && PirateStage == 0 && (P == null || !P.Starved); } }

        // Voice: growling and snarling at pirates, barking when called, panting when petted
        // or in rough weather, whining in storms, and howling when left alone aboard.
        private const float FarVoice = 150f;
        private AudioSource _voice;   // barks, snarls and whines, played once
        private AudioSource _loop;    // the looping sounds: growl, snarl, pant
        private AudioSource _far;     // the howl, heard from further off

        /// <summary>
        /// Three 3D sources share one setup: linear rolloff from 2 to 45 m, no Doppler, not playing
        /// on awake. The far source alone reaches 150 m.
        /// </summary>
        private void MakeVoice()
        {
            _voice = gameObject.AddComponent<AudioSource>();
            _loop = gameObject.AddComponent<AudioSource>();
            _far = gameObject.AddComponent<AudioSource>();
            foreach (AudioSource a in new[] { _voice, _loop, _far })
            {
                a.spatialBlend = 1f;            // heard from where she is
                a.rolloffMode = AudioRolloffMode.Linear;
                a.minDistance = 2f;
                a.maxDistance = 45f;
                a.playOnAwake = false;
                a.dopplerLevel = 0f;
            }
            _loop.loop = true;
            _far.maxDistance = FarVoice;
            _lastAboard = Time.time; // the time alone counts from now
            // Load everything ahead of when it is first heard, so the first bark is a bark.
            if (GalroLinPlugin.Instance != null) GalroLinPlugin.Instance.StartCoroutine(DogSounds.LoadDog());
        }

        /// <summary>Her sound volume from the settings.</summary>
        private float Volume { get { return P != null ? Mathf.Clamp01(P.SoundVolume.Value) : 0.8f; } }

        /// <summary>Puppy whines, one picked at random.</summary>
        private static readonly string[] PupWhines = { "puppy_whine", "puppy_whine2", "puppy_whine3", "puppy_whine4" };
        /// <summary>
        /// Range with ints excludes the upper bound, so any of the four can be drawn.
        /// </summary>
        private static string PupWhine() { return PupWhines[UnityEngine.Random.Range(0, PupWhines.Length)]; }

        /// <summary>
        /// A missing clip or source plays nothing.
        /// </summary>
        private void Say(string sound)
        {
            AudioClip c = DogSounds.Clip(sound);
            if (c != null && _voice != null) _voice.PlayOneShot(c, Volume);
        }

        // Paused while the game is paused, and resumed where they were.
        private bool _hushed;
        /// <summary>
        /// Acts only on a change, so Pause and UnPause are not called every frame.
        /// </summary>
        private void HushVoice(bool hush)
        {
            if (hush == _hushed || _loop == null) return;
            _hushed = hush;
            foreach (var a in new[] { _voice, _loop, _far }) if (hush) a.Pause(); else a.UnPause();
        }

        /// <summary>
        /// Plays the puppy or grown bark. _barkUntil holds off the stage 1 growl for the clip's
        /// length over the pitch, so a 1 s bark at pitch 2 holds it 0.5 s.
        /// </summary>
        internal void Bark()
        {
            AudioClip c = DogSounds.Clip(P != null && P.PuppyVoice ? "puppy_bark" : "barking");
            if (c == null || _voice == null) return;
            _voice.PlayOneShot(c, Volume);
            // Growling waits until the bark is over.
            _barkUntil = Time.unscaledTime + c.length / Mathf.Max(0.1f, _voice.pitch);
        }
        private float _barkUntil;

        private float _lastAboard;
        /// <summary>
        /// At most one looping sound is chosen, then RunLoop fades to it. One-shot whines and howls
        /// are timed separately.
        /// </summary>
        private void UpdateVoice(bool starved, bool aboard, float dt)
        {
            if (_loop == null) return;
            bool pup = P != null && P.PuppyVoice;
            float now = Time.unscaledTime;
            // A puppy voice plays at pitch 1. A grown voice is raised by 1/GrowthScale, so growth
            // 0.25 doubles it.
            _loop.pitch = _far.pitch = _voice.pitch = pup ? 1f : 1f / GrowthScale;
            // Time alone counts from the last frame you were aboard.
            if (aboard) _lastAboard = Time.time;

            bool calm = PirateStage == 0 && !starved;
            bool sheltering = calm && _severe;
            bool whining = calm && _rough && !_severe;

            // At most one looping sound at a time.
            string want = null;
            // The stage 1 growl waits until any bark has finished.
            if (!starved && PirateStage == 1) { if (now >= _barkUntil) want = pup ? "puppy_growl" : "growl"; }
            else if (!starved && PirateStage >= 2)
            {
                // From stage 2 on, a bark still playing is cut off.
                if (_barkUntil > now) { _voice.Stop(); _barkUntil = 0f; }
                if (!pup) want = PirateStage == 2 ? "snarl" : "attack";
                else if (now >= _nextSnarl)
                {
                    _nextSnarl = now + UnityEngine.Random.Range(2.5f, 5f); // a puppy snarls now and then
                    Say("puppy_snarl");
                }
            }
            else if (calm && Time.time < _petUntil) want = "pant"; // being petted is panting, not whining
            else if (calm && !pup)
            {
                // A grown dog pants in spells through stormy weather.
                if ((_stormy || _severe) && PantSpell(now)) want = "pant";
            }

            // Null fades out and stops any looping sound.
            RunLoop(want != null ? DogSounds.Clip(want) : null, dt);

            // Whines every 25..50 s while sheltering, or every 45..90 s as a puppy in rough
            // weather.
            if (sheltering || (whining && pup))
            {
                if (now >= _nextWhine)
                {
                    _nextWhine = now + (sheltering ? UnityEngine.Random.Range(25f, 50f) : UnityEngine.Random.Range(45f, 90f));
                    Say(pup ? PupWhine() : "whine");
                }
            }

            // LeftAloneMinutes of 0 turns the howling off.
            float leave = P != null ? P.LeftAloneMinutes.Value * 60f : 0f;
            if (leave > 0f && !aboard && calm && !sheltering && Cmd != Command.Sleep && !GameState.sleeping
                && Time.time - _lastAboard >= leave && now >= _nextCall)
            {
                // Left alone aboard too long, she howls (a puppy whines) now and then, heard
                // from further off.
                _nextCall = now + UnityEngine.Random.Range(60f, 120f);
                // The call plays on the far source. Each one makes her sit up for 8 s.
                AudioClip howl = DogSounds.Clip(pup ? PupWhine() : "howl");
                if (howl != null) { _far.PlayOneShot(howl, Volume); _callUntil = Time.time + 8f; }
            }
        }

        /// <summary>
        /// Fades at a rate that covers full volume in 0.25 s. A different clip is faded out and
        /// stopped first, and the new one starts from silence on a later frame and fades up. The
        /// pant loop is quieter while she is petted and carries as far as PantRange.
        /// </summary>
        private void RunLoop(AudioClip want, float dt)
        {
            float fade = dt / 0.25f;
            if (_loop.isPlaying && _loop.clip != want)
            {
                _loop.volume = Mathf.MoveTowards(_loop.volume, 0f, fade);
                if (_loop.volume <= 0f) _loop.Stop();
                return;
            }
            if (want == null) return;
            if (!_loop.isPlaying) { _loop.clip = want; _loop.volume = 0f; _loop.Play(); }
            // The clip is compared with the pant clip to tell which settings to use.
            bool pant = want == DogSounds.Clip("pant");
            _loop.minDistance = pant ? 1f : 2f;
            _loop.maxDistance = pant ? (P != null ? P.PantRange.Value : 25f) : 45f;
            float target = pant ? (P != null ? Mathf.Clamp01(P.PantVolume.Value) : 0.5f) * (Time.time < _petUntil ? 0.6f : 1f) : 1f;
            _loop.volume = Mathf.MoveTowards(_loop.volume, Volume * target, fade);
        }

        /// <summary>She pants in spells rather than for the whole storm, with random lengths
        /// for the spells and the pauses between them.</summary>
        private float _pantSwitchAt;
        private bool _pantNow;
        /// <summary>
        /// Flips on each deadline: panting for 15..30 s, then quiet for 20..45 s.
        /// </summary>
        private bool PantSpell(float now)
        {
            if (now >= _pantSwitchAt)
            {
                _pantNow = !_pantNow;
                _pantSwitchAt = now + (_pantNow ? UnityEngine.Random.Range(15f, 30f) : UnityEngine.Random.Range(20f, 45f));
            }
            return _pantNow;
        }
        private float _nextSnarl, _nextWhine, _nextCall;

        /// <summary>Shivering in shelter, the petting moves, and the command board facing you.</summary>
        private bool _shiver;
        /// <summary>
        /// Runs after Update and the animator, so the shakes and petting bones sit on top of the
        /// animated pose.
        /// </summary>
        private void LateUpdate()
        {
            if (_model != null)
            {
                // Shivering in shelter: small shakes of the model, hackles up.
                if (_shiver)
                {
                    float t = Time.time;
                    // Small rotations, at most 0.5°, 0.4° and 0.7°, on three unrelated frequencies
                    // so the shake does not repeat simply.
                    _model.transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 37f) * 0.5f, Mathf.Sin(t * 29f) * 0.4f, Mathf.Sin(t * 53f) * 0.7f);
                    if (_smr != null && _iHackles >= 0) _smr.SetBlendShapeWeight(_iHackles, 100f);
                }
                else if (_model.transform.localRotation != Quaternion.identity)
                    _model.transform.localRotation = Quaternion.identity;

                // Being petted: eased in and out rather than switched.
                _petAmount = Mathf.MoveTowards(_petAmount, Time.time < _petUntil && _placed ? 1f : 0f, Time.deltaTime * 2f);
                // The petting amount moves by 2 per second, so the moves take 0.5 s to blend in or
                // out.
                if (_petAmount > 0f)
                {
                    PetMoves.Wag(_tail, WorldBoat != null ? WorldBoat.up : Vector3.up, Time.time, _petAmount);
                    if (_smr != null && _iLips >= 0) _smr.SetBlendShapeWeight(_iLips, PetMoves.Lips(Time.time, _petAmount));
                    // How far the jaw opened and the tail swung is measured, and logged when
                    // the petting is over.
                    Quaternion j0 = _jaw != null ? _jaw.rotation : Quaternion.identity;
                    // The jaw rotation from before is compared after this call to measure how far
                    // it opened.
                    PetMoves.Pant(_jaw, _model.transform.right, Time.time, _petAmount);
                    Transform tip = _tail != null && _tail.Length > 0 ? _tail[_tail.Length - 1] : null;
                    if (tip != null)
                    {
                        // The tail tip's sideways offset. The lowest and highest values over the
                        // petting give the swing width logged afterward.
                        float across = Vector3.Dot(tip.position - _model.transform.position, _model.transform.right);
                        _petTailLo = Mathf.Min(_petTailLo, across);
                        _petTailHi = Mathf.Max(_petTailHi, across);
                    }
                    if (_jaw != null) _petJawMost = Mathf.Max(_petJawMost, Quaternion.Angle(j0, _jaw.rotation));
                    _petMoved = true;
                }
                else if (_petMoved)
                {
                    // Logged once when the petting amount reaches zero.
                    _petMoved = false;
                    GalroLinPlugin.Log.LogInfo("GalroLin: petting over: her tail tip swung " + (_petTailHi > _petTailLo ? (_petTailHi - _petTailLo).ToString("F2") : "0") + " m, her jaw opened up to " + _petJawMost.ToString("F0") + " degrees, pose state " + _state + ".");
                }
            }

            // The board follows the camera only while it is shown.
            if (_board == null || !_board.activeSelf) return;
            Camera cam = Camera.main;
            // It closes 15 s after opening, when you move more than 6 m away, or when there is no
            // camera.
            if (cam == null || Time.time > _boardUntil || Vector3.Distance(cam.transform.position, transform.position) > 6f)
            { _board.SetActive(false); return; }

            // The board floats above her head, lower when she lies down.
            Vector3 away = cam.transform.position - transform.position; away.y = 0f;
            Vector3 side = Vector3.Cross(Vector3.up, away.normalized);
            // Height by pose times growth, never under 0.55 m. Lying at growth 0.5 gives 0.41,
            // which rises to 0.55.
            float h = Mathf.Max(0.55f, (_state == Curl ? 0.62f : _state == Lie ? 0.82f : 1.02f) * (P != null ? P.Growth : 1f));
            // Placed 0.25 m toward you and shifted 0.3 m to one side of her.
            Vector3 at = transform.position + Vector3.up * h + away.normalized * 0.25f - side * 0.3f;
            _board.transform.position = at;
            Vector3 toCam = at - cam.transform.position;
            // Pointed along the line from the camera.
            if (toCam.sqrMagnitude > 0.0001f) _board.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
            // The food bar is refreshed at most twice a second while the board is open.
            if (Time.time >= _foodAt) { _foodAt = Time.time + 0.5f; ShowFood(); }
        }

        // -- where she goes and how she gets there -------------------------------

        private void ComeOnDeck(string how)
        {
            // Wherever she comes up becomes her stay spot, held.
            _placed = true;
            _stayAt = _pos;
            _stayHeld = true;
            _shownH = Vector3.Dot(_pos, _up);
            if (_model != null && !_model.activeSelf)
            {
                _model.SetActive(true);
                // -1 matches no state, so the next SetState applies the state afresh.
                _state = -1;
            }
            if (_box != null) _box.enabled = true;
            Place(0f);
            Camera cam = Camera.main;
            GalroLinPlugin.Log.LogInfo("GalroLin: she comes on deck aboard the " + BoatName + " " + how + " (ship-local " + _pos.ToString("F2")
                + (cam != null ? ", " + Vector3.Distance(cam.transform.position, transform.position).ToString("F1") + " m from your eyes" : "") + ").");
        }

        /// <summary>
        /// Marks a call for HereCheck and stamps its time, so only a map built after the call is
        /// trusted.
        /// </summary>
        internal void CalledHere()
        {
            _here = true;
            _hereAt = Time.time;
            _route = null;
            _mapTryAt = 0f;
        }

        internal bool YouAreHere
        {
            get { Vector3 pl; return PlayerAboard(out pl); }
        }

        /// <summary>Called to you: she walks if the deck map has a way, and is brought to you
        /// if it has none. Up in the rigging she cannot follow.</summary>
        private void HereCheck(Vector3 pl)
        {
            // Decides a call: she cannot reach you aloft, she walks if the map has a route, and
            // otherwise she is brought beside you.
            Vector3 feet = PlayerFeet();
            if (GameState.onRatlines || Aloft(feet))
            {
                _here = false;
                GalroLinPlugin.Note(P != null ? P.Called + " cannot climb up to you." : "She cannot climb up to you.");
                return;
            }
            DeckMap map;
            Maps.TryGetValue(Boat, out map);
            // Waits for a ready map built after the call, except aboard a HomeRefs.
            if (map == null || !map.Ready || (map.BuiltAt < _hereAt && !(Boat is HomeRefs))) return;
            _here = false;
            _map = map;
            bool way;
            map.Route(_pos, feet, out way);
            GalroLinPlugin.Log.LogInfo("GalroLin: called from ship-local " + _pos.ToString("F2") + " to you at " + feet.ToString("F2") + " - " + (way ? "she has a way and walks." : "no way to walk: she is brought to you."));
            // With a route, the ordinary heel and stay logic does the walking.
            if (way) return;
            _pos = BesidePlayer(pl);
            _route = null;
            _flight = null;
            ComeOnDeck("beside you (called, with no way to walk)");
        }

        /// <summary>Well above her with no floor just under your feet: you are up in the rigging.</summary>
        private bool Aloft(Vector3 feet)
        {
            // Anything up to 2.5 m above her does not count as aloft.
            if (H(feet) - H(_pos) <= 2.5f) return false;
            List<Vector3> floors = new List<Vector3>(4);
            // Looks for a floor between 4 m and 0.3 m below your feet. Finding none means you are
            // aloft.
            DeckMap.Floors(WalkCol, _up, Mine, feet, H(feet) - 4f, H(feet) - 0.3f, floors, true, null, null);
            return floors.Count == 0;
        }

        /// <summary>
        /// An invisible trigger on the world-button layer. It opens the board, supplies the look
        /// prompt and feeds her with a held item.
        /// </summary>
        private void MakeClickBox()
        {
            GameObject clicker = new GameObject("click her");
            clicker.transform.SetParent(transform, false);
            clicker.layer = GalroLinPlugin.WorldButtonLayer();
            clicker.AddComponent<MeshFilter>();
            clicker.AddComponent<MeshRenderer>().enabled = false;
            _box = clicker.AddComponent<BoxCollider>();
            _box.isTrigger = true;
            clicker.transform.localScale = Vector3.one * (GalroLinPlugin.Instance != null ? GalroLinPlugin.Instance.SizeNow : 1f);
            DogButton button = clicker.AddComponent<DogButton>();
            button.click = ToggleBoard;
            button.look = LookText;
            button.itemClick = held => P != null && P.Feed(held);
            SizeBox();
        }

        /// <summary>
        /// Rescales the model and the click box together.
        /// </summary>
        internal void ApplySize(float size)
        {
            if (_model != null) _model.transform.localScale = Vector3.one * size;
            if (_box != null) _box.transform.localScale = Vector3.one * size;
        }

        internal bool OnPuppyModel { get; private set; }

        /// <summary>
        /// Root motion is off so only _pos moves her. The blend-shape indexes, tail and jaw are
        /// looked up again for each model.
        /// </summary>
        private void TakeModel(GameObject model, GameObject prefab)
        {
            _model = model;
            OnPuppyModel = GalroLinPlugin.Instance != null && prefab == GalroLinPlugin.Instance.PuppyPrefab;
            _anim = model.GetComponentInChildren<Animator>(true);
            if (_anim != null)
            {
                _anim.applyRootMotion = false;
                _anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            _smr = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _iHackles = _smr != null && _smr.sharedMesh != null ? _smr.sharedMesh.GetBlendShapeIndex("Hackles") : -1;
            _iLips = _smr != null && _smr.sharedMesh != null ? _smr.sharedMesh.GetBlendShapeIndex("LipsClosed") : -1;
            _tail = PetMoves.TailOf(_smr);
            _jaw = PetMoves.JawOf(_smr);
        }

        /// <summary>
        /// Copies the old model's transform, visibility and state onto the new one before
        /// destroying the old model.
        /// </summary>
        internal void ChangeModel(GameObject prefab)
        {
            if (prefab == null || _model == null) return;
            Transform old = _model.transform;
            bool shown = _model.activeSelf;
            GameObject model = UnityEngine.Object.Instantiate(prefab, transform, false);
            model.name = _model.name;
            model.transform.localPosition = old.localPosition;
            model.transform.localRotation = old.localRotation;
            model.transform.localScale = old.localScale;
            if (!shown) model.SetActive(false);
            UnityEngine.Object.Destroy(_model);
            TakeModel(model, prefab);
            // State is replayed only when she is visible and _state is a valid index.
            if (shown && _anim != null && _state >= 0 && _state < StateNames.Length)
            {
                _anim.SetInteger("State", _state);
                _anim.Play(StateNames[_state], 0, UnityEngine.Random.value);
            }
        }

        /// <summary>Fits the click box to how she is sitting, lying or standing.</summary>
        private void SizeBox()
        {
            // The default box covers Idle, every gait and the guard states.
            if (_box == null) return;
            switch (_state)
            {
                case Sit:
                    _box.center = new Vector3(0f, 0.45f, 0.05f);
                    _box.size = new Vector3(0.38f, 0.9f, 0.7f);
                    break;
                case Lie:
                    _box.center = new Vector3(0f, 0.24f, 0.02f);
                    _box.size = new Vector3(0.34f, 0.5f, 1.2f);
                    break;
                case Curl:
                    _box.center = new Vector3(0f, 0.17f, 0f);
                    _box.size = new Vector3(0.34f, 0.36f, 1.25f);
                    break;
                default:
                    _box.center = new Vector3(0f, 0.45f, 0f);
                    _box.size = new Vector3(0.3f, 0.86f, 1.15f);
                    break;
            }
        }

        /// <summary>What the prompt shows when you look at her.</summary>
        private string LookText()
        {
            string who = P != null ? P.Called + P.AgeWords : "Your shepherd";
            Vector3 pl;
            bool aboard = PlayerAboard(out pl);
            // The first matching case wins, in the same order as Update's priorities. Free falls
            // through to "off on her own".
            string what = P != null && P.Starved ? "starving - hold food and click her"
                : PirateStage == 1 ? "on alert - growling"
                : PirateStage == 2 ? "hackles up!"
                : PirateStage == 3 ? "standing by you!"
                : Sheltering ? "sheltering from the storm"
                : Cmd == Command.Heel ? (aboard ? "at heel" : "waiting for you")
                : Cmd == Command.Stay ? "staying"
                : Cmd == Command.Sleep ? "asleep"
                : "off on her own";
            int pct = P != null ? Mathf.RoundToInt(P.Food) : 100;
            // The food percentage is shown only when FeedingOn.
            return who + "\n" + what + (P != null && P.FeedingOn ? ", food " + pct + "%" : "") + "\nclick for her commands";
        }

        /// <summary>
        /// Clicking toggles the board. Opening it highlights the plate of her current command (Free
        /// has none) and positions it at once by calling LateUpdate.
        /// </summary>
        private void ToggleBoard()
        {
            if (Sheltering) { GalroLinPlugin.Note("She will not come out until the storm passes."); return; }
            if (_board != null && _board.activeSelf) { _board.SetActive(false); return; }
            if (_board == null) BuildBoard();
            _board.SetActive(true);
            _boardUntil = Time.time + 15f;
            for (int i = 0; i < _labels.Length; i++)
                _labels[i].color = Order[i] == Cmd ? new Color(0.42f, 0.07f, 0.04f) : new Color(0.06f, 0.05f, 0.04f);
            ShowFood();
            LateUpdate();
        }

        /// <summary>
        /// Order and Words are parallel arrays: plate i gives Order[i] and reads Words[i].
        /// </summary>
        private static readonly Command[] Order = { Command.Heel, Command.Stay, Command.Sleep };
        private static readonly string[] Words = { "Heel", "Stay", "Sleep" };

        private float _foodAt;
        private TextMesh[] _labels;
        private TextMesh _foodText;
        private Transform _foodFill;
        private Renderer _foodFillR;

        private float _petAmount;
        private Transform[] _tail;
        private Transform _jaw;
        private bool _petMoved;

        /// <summary>The command board: a food row with its bar, one plate per command, the
        /// sleep spot and petting.</summary>
        private void BuildBoard()
        {
            // Rows stack downward 0.095 m apart: food at 0, the three commands at 1 to 3, sleep
            // spot at 4 and pet at 5.
            _board = new GameObject("commands");
            _board.transform.SetParent(transform, false);
            Material plate = GalroLinPlugin.Plain(new Color(0.78f, 0.72f, 0.58f), 0.08f);
            Font font = GalroLinPlugin.GameFont();
            Material textMat = GalroLinPlugin.TextMat(font);
            int layer = GalroLinPlugin.WorldButtonLayer();

            // Each row is a trigger cube plate on the button layer carrying a DogButton, with its
            // label 0.0075 m in front.
            Func<string, int, string, Func<string>, Action, TextMesh> row = (nameOf, i, word, look, click) =>
            {
                GameObject holder = new GameObject(nameOf);
                holder.transform.SetParent(_board.transform, false);
                holder.transform.localPosition = new Vector3(0f, -i * 0.095f, 0f);

                GameObject button = GameObject.CreatePrimitive(PrimitiveType.Cube);
                button.GetComponent<BoxCollider>().isTrigger = true;
                button.name = "plate";
                button.layer = layer;
                button.transform.SetParent(holder.transform, false);
                button.transform.localScale = new Vector3(0.3f, 0.08f, 0.012f);
                button.GetComponent<MeshRenderer>().sharedMaterial = plate;
                DogButton handler = button.AddComponent<DogButton>();
                handler.click = click;
                handler.look = look;

                GameObject label = new GameObject("label");
                label.transform.SetParent(holder.transform, false);
                label.transform.localPosition = new Vector3(0f, 0f, -0.0075f);
                TextMesh text = label.AddComponent<TextMesh>();
                text.text = word;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.fontSize = 48;
                text.characterSize = 0.0115f;
                text.color = new Color(0.06f, 0.05f, 0.04f);
                if (font != null)
                {
                    text.font = font;
                    if (textMat != null) label.GetComponent<MeshRenderer>().sharedMaterial = textMat;
                }
                return text;
            };

            // The food row has no click action. Its text is moved up to make room for the bar.
            _foodText = row("food", 0, "Food", () => P == null || !P.FeedingOn
                ? "She needs no feeding (F1)"
                : "Food " + Mathf.RoundToInt(P.Food) + "%: hold food and click her to feed her", null);
            _foodText.transform.localPosition = new Vector3(0f, 0.016f, -0.0075f);
            _foodText.characterSize = 0.0085f;
            Transform foodRow = _foodText.transform.parent;

            // Bar pieces have their colliders removed, so they only show.
            Func<string, Material, Vector3, Vector3, Transform> bar = (nm, m, pos, size) =>
            {
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(piece.GetComponent<BoxCollider>());
                piece.name = nm;
                piece.transform.SetParent(foodRow, false);
                piece.transform.localPosition = pos;
                piece.transform.localScale = size;
                piece.GetComponent<MeshRenderer>().sharedMaterial = m;
                return piece.transform;
            };
            // A dark back bar 0.26 m wide, with the 0.25 m fill placed just in front of it.
            bar("food bar", GalroLinPlugin.Plain(new Color(0.22f, 0.18f, 0.13f), 0.05f), new Vector3(0f, -0.018f, -0.0065f), new Vector3(0.26f, 0.024f, 0.002f));
            _foodFill = bar("food fill", GalroLinPlugin.Plain(new Color(0.42f, 0.5f, 0.22f), 0.05f), new Vector3(0f, -0.018f, -0.0085f), new Vector3(0.25f, 0.016f, 0.002f));
            _foodFillR = _foodFill.GetComponent<Renderer>();

            _labels = new TextMesh[Order.Length];
            // Copies c and w inside the loop, so each plate's lambdas keep their own command.
            for (int i = 0; i < Order.Length; i++)
            {
                Command c = Order[i];
                string w = Words[i];
                _labels[i] = row("command " + w, i + 1, w, () => "Tell her: " + w, () => Give(c));
            }
            row("sleep spot", Order.Length + 1, "Sleep spot", () => "Make where you stand her sleep spot on this ship", MarkSleepSpot).characterSize = 0.0095f;
            row("pet", Order.Length + 2, "Pet", () => "Pet her", GetPetted);
        }

        /// <summary>Shows how much of her food is left.</summary>
        private void ShowFood()
        {
            // The fill is 0.25 × the food fraction wide and its centre is shifted so the left edge
            // stays at -0.125. Food 40 gives width 0.1 centred at -0.075. It turns red below 25%.
            if (_foodFill == null || P == null) return;
            float frac = Mathf.Clamp01(P.Food / 100f);
            float full = 0.25f;
            _foodFill.localScale = new Vector3(Mathf.Max(0.001f, full * frac), 0.016f, 0.002f);
            _foodFill.localPosition = new Vector3(-full * 0.5f + full * frac * 0.5f, -0.018f, -0.0085f);
            if (_foodFillR != null) _foodFillR.sharedMaterial.color = frac < 0.25f ? new Color(0.55f, 0.16f, 0.1f) : new Color(0.42f, 0.5f, 0.22f);
        }

        /// <summary>
        /// Petting needs you aboard, within PetReach flat metres, and her not starving. It lasts
        /// PetSeconds and clears her route.
        /// </summary>
        private void GetPetted()
        {
            if (_board != null) _board.SetActive(false);
            Vector3 pl;
            if (!PlayerAboard(out pl)) { GalroLinPlugin.Log.LogInfo("GalroLin: Pet clicked: you are not with her."); return; }
            float dist = Flat(pl - _pos).magnitude;
            if (dist > PetReach) { GalroLinPlugin.Note("Get closer to pet her."); GalroLinPlugin.Log.LogInfo("GalroLin: Pet clicked: you are " + dist.ToString("F1") + " m off, the reach is " + PetReach.ToString("F1") + " m."); return; }
            if (P != null && P.Starved) { GalroLinPlugin.Note("She is too hungry to care. Feed her."); GalroLinPlugin.Log.LogInfo("GalroLin: Pet clicked: she is starving."); return; }
            _petUntil = Time.time + PetSeconds;
            _route = null;
            // Resets the tail swing and jaw opening that LateUpdate measures and logs.
            _petTailLo = float.MaxValue; _petTailHi = float.MinValue; _petJawMost = 0f;
            GalroLinPlugin.Note((P != null ? P.Called : "She") + " leans into your hand.");
            GalroLinPlugin.Log.LogInfo("GalroLin: petted, tail bones " + (_tail != null ? _tail.Length : 0) + ", lips shape " + _iLips + ", jaw " + (_jaw != null ? "found" : "NOT FOUND") + ", pose state " + _state + ", told " + Cmd + ", " + dist.ToString("F1") + " m from you.");
        }

        private void MarkSleepSpot()
        {
            Vector3 pl;
            if (P == null || !PlayerAboard(out pl)) return;
            // The spot is set from your position.
            P.SetSleepSpot(Boat, Settle(pl, 0.2f, 2.5f));
            if (_board != null) _board.SetActive(false);
            GalroLinPlugin.Note("Her sleep spot on the " + BoatName + " is here.");
        }

        /// <summary>Takes a command: she starts it from where she stands.</summary>
        internal void Give(Command c)
        {
            // A starving dog ignores commands. The board still closes.
            if (P != null && P.Starved)
            {
                GalroLinPlugin.Note("She is too hungry to mind you. Feed her.");
                if (_board != null) _board.SetActive(false);
                return;
            }
            // Every command starts afresh from where she stands: timers, pose, wander, route and
            // stay spot are all reset.
            Cmd = c;
            _waitSince = Time.time;
            _blockedUntil = 0f;
            _atSpot = false;
            _atEnd = false;
            _stayTime = 0f;
            _pose = -1;
            _wanderGoal = null;
            _stayAt = _pos;
            _stayHeld = true;
            _route = null;
            if (_board != null) _board.SetActive(false);
            Vector3 spot;
            if (c == Command.Sleep && P != null && !P.SleepSpot(Boat, out spot))
                GalroLinPlugin.Note("She has no sleep spot on this ship, so she sleeps where she is. Her board can mark one.");
            GalroLinPlugin.Log.LogInfo("GalroLin: told '" + c.ToString() + "'" + (c == Command.Stay && P != null ? ": she holds it " + P.StayMinutesNow.ToString("F1") + " minutes, at " + P.AgeDays + " days old" : "") + ".");
        }

        // How long a petting lasts.
        private const float PetSeconds = 12f;

        /// <summary>
        /// Starts in the past, so she is not being petted at the start.
        /// </summary>
        private float _petUntil = -1f;
        private int _iLips = -1;
        private float _petTailLo = float.MaxValue, _petTailHi = float.MinValue;
        private float _petJawMost;
    }
}
