/*
 * Drives a ship's cat as a Unity component on top of a deck-walking base that supplies routes,
 * steps and placement. Make builds a holder under the boat model, instantiates the prefab and
 * wires the animator, click box and voice. Each Update picks one branch in priority order: stairs,
 * storm, petting, rough seas, then calm. Each branch returns an animator state, and Update then
 * sets that state, the gait speed, placement and purr. The calm branch chains hunts, roosts and
 * resting poses, all walked through GoTo. A click opens a board with a food bar and a pet plate,
 * and petting holds her still and purring for fifteen seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace GalroLin
{
    /// <summary>
    /// The ship's cat. She walks the deck by her map and hops open-deck steps. While the boat is under way she hunts by crates
    /// and hatches. She rides out a storm below and crouches in a nook in rough seas. She comes on deck beside the player.
    /// </summary>
    internal class ShipCat : DeckWalker
    {
        // states of the controller
        private const int Idle = 0, Walk = 1, Sit = 2, Lie = 3, Curl = 4, Crouch = 5, Hunker = 6, Trot = 7, Look = 8, Groom = 9, Pounce = 10;

        // the speeds the Walk and Trot clips stand for at animator speed one
        private const float BaseWalk = 0.3657f, BaseTrot = 0.9f;

        // the pace when she hops open-deck steps
        private const float HopSpeed = 1.7f;
        // her pace on stairs, as a share of her walk
        private const float StairPace = 0.8f;

        // the pounce clip: its length in frames, and the frames between which she travels
        private const float PounceFrames = 82f, LeapStartFrame = 46f, LeapEndFrame = 59f;
        // the reach and the height of the pounce at size one
        private const float LeapM = 0.6f, LeapHigh = 0.62f;
        /// <summary>
        /// Set by StairsAhead: true when the coming leg is a jump link on her map rather than
        /// stairs; ClimbSpeed and the gait during a flight read it.
        /// </summary>
        private bool _hopping;

        // the click box, fitted to her pose now and then
        private BoxCollider _box;
        /// <summary>
        /// The time of the next SizeBox call; Update refits the box every half second.
        /// </summary>
        private float _boxAt;

        // what she is doing now
        private bool _placed = true;
        /// <summary>
        /// When a greeting meow is due, or -1 for none; set one to four seconds after the player
        /// boards, or one second after she comes on deck, and spent by InTheCalm.
        /// </summary>
        private float _helloAt = -1;
        /// <summary>
        /// While Time.time is below this and the player is aboard, Update keeps her in a resting
        /// pose and UpdateVoice purrs.
        /// </summary>
        private float _petUntil = -1;
        /// <summary>
        /// Used both as the length of a petting and as how long the board stays up after a click.
        /// </summary>
        private const float PetSeconds = 15;
        /// <summary>
        /// The flat distance in metres within which GetPetted accepts the player.
        /// </summary>
        private const float PetReach = 2.5f;
        /// <summary>
        /// Update checks for deck under her at most every two seconds.
        /// </summary>
        private float _deckCheckAt;
        /// <summary>
        /// Failed deck checks in a row; the second one sends her to OffTheDeck and resets the
        /// count.
        /// </summary>
        private int _noDeck;
        /// <summary>
        /// When GoTo next measures her progress; zero means the next check only records a starting
        /// point.
        /// </summary>
        private float _tripCheck;
        /// <summary>
        /// Where she stood at the last progress check in GoTo.
        /// </summary>
        private Vector3 _tripFrom;
        /// <summary>
        /// A roost counts only while _hasRoost is set; _atRoost marks it reached.
        /// </summary>
        private Vector3 _roost;
        private bool _hasRoost, _atRoost;
        /// <summary>
        /// When PickRoost next runs; setting it to zero makes the next calm frame pick a new roost.
        /// </summary>
        private float _roostUntil;
        /// <summary>
        /// The resting pose Resting returns, kept until _poseUntil.
        /// </summary>
        private int _pose = Sit;
        private float _poseUntil;
        // hunting: 0 none - 1 walking to the spot - 2 looking it over - 3 the pounce - 4 after the pounce
        private int _hunt;
        /// <summary>
        /// _huntSpot is the mapped spot she walks to, _huntAt the centre of the thing she hunts by.
        /// </summary>
        private Vector3 _huntSpot, _huntAt;
        /// <summary>
        /// The earliest time InTheCalm will try StartHunt again.
        /// </summary>
        private float _nextHunt;
        /// <summary>
        /// When her look-over in stage 2 ends and the pounce is planned.
        /// </summary>
        private float _huntTurn;
        /// <summary>
        /// _leaps: the pounce carries her to _leapTo; _playSaid keeps the play sound and the caught
        /// mouse to once per hunt.
        /// </summary>
        private bool _leaps, _playSaid;
        private Vector3 _leapFrom, _leapTo;

        // rough seas: the nook she makes for
        private bool _nookSet, _hasNook, _atNook;
        /// <summary>
        /// _nookSet: the search for this rough spell is done; _hasNook: it found one; _atNook: she
        /// got there or gave up.
        /// </summary>
        private Vector3 _nook;

        // the storm: moved below and hunkered till it is over
        private bool _storming, _inStorm, _hunkered;
        /// <summary>
        /// Start of the current storm, for the five-second wait before she is moved below.
        /// </summary>
        private float _stormSince;
        /// <summary>
        /// Read by LateUpdate to jiggle the model.
        /// </summary>
        private bool _shiver;

        // her voice and her purr
        private AudioSource _voice, _purr;
        private bool _hushed;     // paused with the game
        /// <summary>
        /// Flips on each new purr clip so the soft and the deep purr take turns.
        /// </summary>
        private bool _purrSoft;
        /// <summary>
        /// True once a purr has begun; only the first clip of a petting fades in from zero.
        /// </summary>
        private bool _purring;
        /// <summary>
        /// The earliest time for the next meow in rough seas or while starving.
        /// </summary>
        private float _nextMeow;

        // the feeding board, for fifteen seconds after the stroke
        private GameObject _board;
        /// <summary>
        /// _boardUntil: when the board hides; _foodAt: when PlaceBoard next refreshes the bar.
        /// </summary>
        private float _boardUntil, _foodAt;
        /// <summary>
        /// The fill bar's transform and renderer, rescaled and recoloured by ShowFood.
        /// </summary>
        private Transform _foodFill;
        private Renderer _foodFillR;

        /// <summary>
        /// Static, so every ShipCat shares one map per boat and a map outlives the cat that used
        /// it.
        /// </summary>
        private static readonly Dictionary<BoatRefs, DeckMap> Maps = new Dictionary<BoatRefs, DeckMap>();

        /// <summary>
        /// Hands the base class this shared store.
        /// </summary>
        protected override Dictionary<BoatRefs, DeckMap> MapStore
        {
            get { return Maps; }
        }

        /// <summary>
        /// The cat body; its Climb value is the base of the step margins below.
        /// </summary>
        protected override PetBody Pet
        {
            get { return PetBody.Cat; }
        }

        protected override string Who => "the cat";

        /// <summary>
        /// Hops run at a fixed 1.7; stairs at 0.8 of her walk, so a walk of 0.37 gives 0.296.
        /// </summary>
        protected override float ClimbSpeed
        {
            get { return _hopping ? HopSpeed : Speed * StairPace; }
        }

        /// <summary>
        /// The tallest rise she may step, a 0.04 margin over the body's climb.
        /// </summary>
        protected override float StepLimit
        {
            get { return Pet.Climb + 0.04f; }
        }

        /// <summary>
        /// Height and radius of the chest probe the base class uses.
        /// </summary>
        protected override float ChestHeight
        {
            get { return 0.26f; }
        }

        protected override float ChestRadius
        {
            get { return 0.05f; }
        }

        /// <summary>
        /// Margins over the body's climb, of 0.1 and 0.005, for the base class's ground and rise
        /// tests.
        /// </summary>
        protected override float GroundOver
        {
            get { return Pet.Climb + 0.1f; }
        }

        protected override float PassedRise
        {
            get { return Pet.Climb + 0.005f; }
        }

        /// <summary>
        /// The keeper singleton; it may be null, and every use here checks it before reading.
        /// </summary>
        private CatKeeper K
        {
            get { return CatKeeper.Instance; }
        }

        /// <summary>
        /// Her size from the keeper, or 1 without one.
        /// </summary>
        private float Size
        {
            get { return K != null ? K.SizeNow : 1f; }
        }

        /// <summary>
        /// The configured walk speed clamped to 0.15 to 1.2, or 0.37 without a keeper.
        /// </summary>
        private float Speed
        {
            get { return K != null ? Mathf.Clamp(K.WalkSpeed.Value, 0.15f, 1.2f) : 0.37f; }
        }

        /// <summary>
        /// The configured trot speed clamped to 0.4 to 2.5, or the clip's own 0.9 without a keeper.
        /// </summary>
        private float TrotSpeed
        {
            get { return K != null ? Mathf.Clamp(K.TrotSpeed.Value, 0.4f, 2.5f) : BaseTrot; }
        }

        // the sea is severe: she is sheltering
        internal bool Sheltering => _severe;

        /// <summary>
        /// Builds the cat under a boat and places her; at and fwd are a saved position and facing,
        /// or null to pick them here.
        /// </summary>
        internal static ShipCat Make(GameObject prefab, BoatRefs boat, Vector3? at, Vector3? fwd)
        {
            // Parented to the boat model when there is one, so she moves with the visible hull.
            Transform under = boat.boatModel != null ? boat.boatModel : boat.transform;
            var holder = new GameObject("GalroLin ship's cat");
            holder.transform.SetParent(under, false);
            // When the parent's world scale is off one by more than 0.01 on any axis, the holder
            // takes the reciprocal; a scale of 2 gives 0.5, so the model shows at true size.
            Vector3 scale = under.lossyScale;
            if (Mathf.Abs(scale.x - 1f) > 0.01f || Mathf.Abs(scale.y - 1f) > 0.01f || Mathf.Abs(scale.z - 1f) > 0.01f)
                holder.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
            // The model sits at the holder's origin, and the ShipCat component goes on the holder,
            // so the component's transform is the holder, not the model.
            GameObject model = Instantiate(prefab, holder.transform, false);
            model.name = "Ship's cat";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            var cat = holder.AddComponent<ShipCat>();
            model.transform.localScale = Vector3.one * cat.Size;
            cat.Boat = boat;
            cat.WorldBoat = under;
            cat.WalkCol = boat.walkCol;
            cat._model = model;
            // No root motion, since this code moves her, and the animator skips transform writes
            // while she is off screen.
            cat._anim = model.GetComponentInChildren<Animator>(true);
            if (cat._anim != null)
            {
                cat._anim.applyRootMotion = false;
                cat._anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }
            cat._smr = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // World up in the walk collider's space, or in the boat's; heights are dot products of
            // positions with this vector.
            cat._up = (cat.WalkCol != null ? cat.WalkCol.InverseTransformDirection(Vector3.up) : under.InverseTransformDirection(Vector3.up)).normalized;
            string where;
            // Three starts: a saved spot settled onto the deck, beside the player when they stand
            // on deck, or unplaced and hidden until Update finds the player on deck.
            if (at.HasValue)
            {
                cat._pos = cat.Settle(at.Value, 0.15f, 2.5f);
                where = "at her place";
            }
            else if (cat.PlayerAboard(out Vector3 pl) && cat.FeetOnDeck(pl))
            {
                cat._pos = cat.BesidePlayer(pl);
                where = "beside you";
            }
            else
            {
                cat._placed = false;
                where = "out of sight, until you are standing aboard";
            }
            // facing the given way, or along the boat
            cat._fwd = cat.Flat(fwd ?? cat.LongAxis());
            // If the flattened facing has no length, forward and then right are tried.
            if (cat._fwd.sqrMagnitude < 1e-6f) cat._fwd = cat.Flat(Vector3.forward);
            if (cat._fwd.sqrMagnitude < 1e-6f) cat._fwd = cat.Flat(Vector3.right);
            cat._fwd.Normalize();
            // Her shown height starts at her real height along up, so the first Place has nothing
            // to catch up.
            cat._shownH = Vector3.Dot(cat._pos, cat._up);
            cat.Place(0f);
            if (cat._anim != null && cat._anim.isActiveAndEnabled)
            {
                // Sitting from the start, at a random point in the clip so the loop does not
                // always begin at its first frame.
                cat._anim.SetInteger("State", Sit);
                cat._anim.Play("Sit", 0, UnityEngine.Random.value);
                cat._state = Sit;
            }
            // hidden until she can come on deck beside the player
            if (!cat._placed) model.SetActive(false);
            // The click box works only while she is placed.
            cat.MakeClickBox();
            if (cat._box != null) cat._box.enabled = cat._placed;
            cat.MakeVoice();
            // First roost pick in 20 to 90 seconds, first hunt in 60 to 180.
            cat._roostUntil = Time.time + UnityEngine.Random.Range(20f, 90f);
            cat._nextHunt = Time.time + UnityEngine.Random.Range(60f, 180f);
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat is aboard the " + cat.BoatName + " " + where + " (ship-local " + cat._pos.ToString("F2")
                             + (cat.WalkCol != null ? ", walking on '" + cat.WalkCol.name + "'" : ", NO WALK COPY: she cannot move") + ").");
            return cat;
        }

        /// <summary>
        /// Fields joined by bars: the leading 2, the boat's scene index, position, facing, placed
        /// flag and food, each number in invariant culture with up to three decimals, so 1.23456 is
        /// written as 1.235. Food is written as 100 without a keeper, and the result is null
        /// without a boat or its save object.
        /// </summary>
        internal string SaveString()
        {
            if (Boat == null) return null;
            SaveableObject save = GalroLinPlugin.SaveObjectOf(Boat);
            if (save == null)
            {
                GalroLinPlugin.Log.LogWarning("GalroLin: the " + BoatName + " has no save number - the cat cannot be kept in the save.");
                return null;
            }
            Func<float, string> n = v => v.ToString("0.###", CultureInfo.InvariantCulture);
            return "2|" + save.sceneIndex.ToString(CultureInfo.InvariantCulture) + "|"
                + n(_pos.x) + "|" + n(_pos.y) + "|" + n(_pos.z) + "|"
                + n(_fwd.x) + "|" + n(_fwd.y) + "|" + n(_fwd.z) + "|"
                + (_placed ? "1" : "0") + "|" + n(K != null ? K.Food : 100f);
        }

        // her size applies to the model and the click box alike
        internal void ApplySize(float size)
        {
            // Only the model and the box change; the holder keeps its scale.
            if (_model != null) _model.transform.localScale = Vector3.one * size;
            if (_box != null) _box.transform.localScale = Vector3.one * size;
        }

        private void OnEnable()
        {
            // -1 matches none of the state constants.
            _state = -1;
        }

        private void Update()
        {
            // Nothing runs without a boat or an animator.
            if (WorldBoat == null || _anim == null) return;
            float dt = Time.deltaTime;
            // A zero frame time, as while the game is paused, pauses both audio sources and skips
            // the frame.
            if (dt <= 0f) { Hush(true); return; }
            Hush(false);
            // The player's position comes back through pl and is used below for placement and
            // distances.
            bool aboard = PlayerAboard(out Vector3 pl);
            // not placed yet: she comes on deck beside you once you stand on deck
            if (!_placed)
            {
                if (!aboard || !FeetOnDeck(pl)) return;
                _pos = BesidePlayer(pl);
                ComeOnDeck();
                return;
            }
            // The map is kept up while the player is aboard; the argument is true on the frame
            // they come aboard.
            if (aboard) EnsureMap(!_wasAboard);
            if (aboard && !_wasAboard) _helloAt = Time.time + UnityEngine.Random.Range(1f, 4f);
            _wasAboard = aboard;
            // Runs before the branches below, which read _severe and _rough.
            SenseSea(dt);
            // no deck under her on two checks in a row: she is moved to a spot that has one (not while on the ratlines)
            if (aboard && !GameState.onRatlines && _flight == null && Time.time >= _deckCheckAt && !HomeLoading)
            {
                // Skipped on the ratlines, mid-flight and while the home boat loads.
                _deckCheckAt = Time.time + 2f;
                if (HasDeck(_pos)) _noDeck = 0;
                else if (++_noDeck >= 2) { _noDeck = 0; OffTheDeck(pl); }
            }
            int want;
            // A flight returns early, so the click box is not refitted while she climbs.
            if (_flight != null)
            {
                // on the stairs or hopping the steps
                ClimbStairs(dt);
                SetState(_hopping ? Trot : Walk);
                // Clip speed relative to the clip's own speed, over her size: a walk of 0.37 over
                // 0.3657 gives about 1.01 at size one, and about 0.51 at size two.
                _anim.SetFloat("WalkSpeed", (_hopping ? TrotSpeed / BaseTrot : Speed * StairPace / BaseWalk) / Size);
                Place(dt);
                UpdateVoice(false, dt);
                return;
            }
            else if (_severe) want = InTheStorm(aboard);
            else if (aboard && Time.time < _petUntil) { LeaveStorm(); want = _state == Lie || _state == Curl ? _state : Sit; }
            else if (_rough) { LeaveStorm(); want = InRoughSeas(aboard, dt); }
            else { LeaveStorm(); want = InTheCalm(aboard, dt); }
            SetState(want);
            // the model runs AT her size - its clips are scaled against that
            _anim.SetFloat("WalkSpeed", (want == Trot ? TrotSpeed / BaseTrot : Speed / BaseWalk) / Size);
            Place(dt);
            UpdateVoice(aboard && Time.time < _petUntil, dt);
            // The box follows her pose at most twice a second.
            if (Time.time >= _boxAt) { _boxAt = Time.time + 0.5f; SizeBox(); }
        }

        // she comes on deck beside you
        private void ComeOnDeck()
        {
            // Shows the model and box again, and resets _state so the animator state is set
            // afresh.
            _placed = true;
            _shownH = Vector3.Dot(_pos, _up);
            if (_model != null && !_model.activeSelf) { _model.SetActive(true); _state = -1; }
            if (_box != null) _box.enabled = true;
            Place(0f);
            // A greeting meow one second later.
            _helloAt = Time.time + 1f;
            Camera cam = Camera.main;
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat comes on deck aboard the " + BoatName + " beside you (ship-local " + _pos.ToString("F2")
                             + (cam != null ? ", " + Vector3.Distance(cam.transform.position, transform.position).ToString("F1") + " m from your eyes" : "") + ").");
        }

        // no deck under her: to the nearest spot on her map that has one, shutting for two minutes each spot that has none - or beside the player
        private void OffTheDeck(Vector3 pl)
        {
            // Up to twelve tries; each nearest spot without deck is shut for 120 seconds, so the
            // next try returns a different spot.
            Vector3 spot = _pos;
            bool found = false;
            if (_map != null && _map.Ready)
                for (int i = 0; i < 12 && !found; i++)
                {
                    if (!_map.NearestSpot(_pos, 15, 3f, out spot)) break;
                    if (HasDeck(spot)) found = true;
                    else _map.Shut(spot, 120f);
                }
            // If no mapped spot has deck, she is put beside the player.
            if (!found) spot = BesidePlayer(pl);
            GalroLinPlugin.Log.LogWarning("GalroLin: no deck under the cat at ship-local " + _pos.ToString("F2") + " - she is at " + spot.ToString("F2") + " now.");
            _pos = spot;
            // Her route, hunt and roost are dropped and a new roost is picked in five to twenty
            // seconds.
            _shownH = H(_pos);
            _route = null;
            _hunt = 0;
            _hasRoost = _atRoost = false;
            _noWay = true;
            _roostUntil = Time.time + UnityEngine.Random.Range(5f, 20f);
        }

        // walking or trotting in her animator
        private bool InGait()
        {
            // True while the animator plays either gait clip; GoTo steps her only then.
            return AnimIs("Walk") || AnimIs("Trot");
        }

        // stairs ahead, or a jump link on her route close ahead, which she hops
        protected override bool StairsAhead()
        {
            // Real stairs are climbed at walking pace; otherwise a jump link within half a metre
            // ahead on her route is hopped.
            if (base.StairsAhead()) { _hopping = false; return true; }
            // _wp above zero keeps _wp - 1 a valid index into the route.
            if (_wp > 0 && _wp < _route.Count && _map.IsJump(_route[_wp - 1], _route[_wp]))
            {
                if (Flat(_route[_wp] - _pos).magnitude < 0.5f) { _hopping = true; return true; }
            }
            return false;
        }

        // on her way to a goal: walk the route her map sends her and stop at the last node - true when she is there
        private bool GoTo(Vector3 goal, bool trot, float dt, out int gait)
        {
            // Returns true when she is at the goal or gives up, and gait is the state to play
            // while on the way.
            gait = trot ? Trot : Walk;
            _stepSpeed = trot ? TrotSpeed : Speed;
            Vector3 sameDeck = Flat(goal - _pos);
            // Arrived within 0.2 m flat and 0.25 m in height.
            if (sameDeck.magnitude < 0.2f && Mathf.Abs(H(goal) - H(_pos)) < 0.25f) return true;
            // hardly moved since the last check: she gives up on this goal
            if (Time.time >= _tripCheck)
            {
                // Every fifteen seconds: if she moved under 0.4 m (0.16 squared) since the last
                // check, the goal counts as reached; the first check only records her spot.
                if (_tripCheck > 0f && (_pos - _tripFrom).sqrMagnitude < 0.16f) { _tripCheck = 0f; return true; }
                _tripFrom = _pos;
                _tripCheck = Time.time + 15f;
            }
            // After a failed step she waits idle until the block runs out.
            if (Time.time < _blockedUntil) { gait = Idle; return false; }
            Vector3 target = goal;
            // Without a ready map or a route target the goal counts as reached.
            if (!(_map != null && _map.Ready && RouteTarget(goal, out target))) return true;
            // Also done once the last waypoint is within 0.3 m, even if the route was not flagged
            // reached.
            if (!_routeReached && _wp >= _route.Count - 1 && Flat(_route[_route.Count - 1] - _pos).magnitude < 0.3f) return true;
            // She steps only while a gait clip plays; from Idle she first turns toward the target
            // by up to 200 × dt per frame.
            if (InGait())
            {
                if (NoHeadway()) { GiveWayUp(true, target); gait = Idle; }
                else if (StairsAhead()) BeginStairs();
                else if (Step(target, dt, Mathf.Clamp(Flat(target - _pos).magnitude + 0.08f, 0.12f, 0.3f), true)) _stepFails = 0;
                else
                {
                    // A failed step shuts the spot 0.2 m ahead for fifteen seconds, asks for a new
                    // route and pauses her half a second; eight failures end the trip as reached.
                    _map.Shut(_pos + Flat(target - _pos).normalized * 0.2f, 15f);
                    _replanAt = 0f;
                    _blockedUntil = Time.time + 0.5f;
                    gait = Idle;
                    if (++_stepFails >= 8) { _stepFails = 0; return true; }
                }
            }
            else if (AnimIs("Idle")) Turn(target - _pos, 200f * dt);
            return false;
        }

        // the items that count as her boat's
        private List<ShipItem> ItemsAboard()
        {
            // Items on the home boat are checked one by one; on any other boat by the boat each
            // item is on.
            var list = new List<ShipItem>();
            var owner = new Dictionary<Transform, bool>();   // one check per boat, not one per item
            foreach (ShipItem it in UnityEngine.Object.FindObjectsOfType<ShipItem>())
            {
                if (it == null) continue;
                if (Boat is HomeRefs) { if (ItemIsMine(it)) list.Add(it); continue; }
                if (it.currentActualBoat == null) continue;
                // The ownership check runs once per boat transform and is cached.
                if (!owner.TryGetValue(it.currentActualBoat, out bool mine)) { mine = ItemIsMine(it.currentActualBoat); owner[it.currentActualBoat] = mine; }
                if (mine) list.Add(it);
            }
            return list;
        }

        // an item's centre in boat space and its widest horizontal reach
        private Vector4 Extent(ShipItem i)
        {
            // Uses the first child renderer's bounds, or the item's position and a reach of 0.1
            // without one.
            Renderer r = i.GetComponentInChildren<Renderer>();
            Vector3 at = r != null ? r.bounds.center : i.transform.position;
            // The reach is the larger of the x and z half-extents.
            float size = r != null ? Mathf.Max(r.bounds.extents.x, r.bounds.extents.z) : 0.1f;
            at = WorldBoat.InverseTransformPoint(at);
            return new Vector4(at.x, at.y, at.z, size);
        }

        // a test that a spot is clear of the larger items aboard, beds not counted
        private Func<Vector3, bool> FreeOfCargo()
        {
            // A snapshot of the cargo when called; items moved later are not seen by the returned
            // test.
            var big = new List<Vector4>();
            foreach (ShipItem i in ItemsAboard())
                if (!(i is ShipItemBed) && Extent(i).w >= 0.15f) big.Add(Extent(i));
            return p =>
            {
                foreach (Vector4 b in big)
                {
                    var at = new Vector3(b.x, b.y, b.z);
                    // A spot is blocked when it is within the item's reach plus 0.2 m flat and
                    // within 1 m in height; a crate of reach 0.3 keeps her 0.5 m off.
                    if (Flat(at - p).magnitude < b.w + 0.2f && Mathf.Abs(H(at) - H(p)) < 1f) return false;
                }
                return true;
            };
        }

        // the storm: out of sight or after five seconds she is moved below, to a roofed bed or an interior spot, and hunkers
        private int InTheStorm(bool aboard)
        {
            // A storm cancels any hunt or roost.
            _hunt = 0;
            _atRoost = _hasRoost = false;
            if (!_storming)
            {
                _storming = true; _inStorm = false; _hunkered = false;
                _stormSince = Time.time;
                GalroLinPlugin.Log.LogInfo("GalroLin: the storm: the cat goes to ground.");
            }
            // She is moved once per storm, while the player is aboard and the map is ready, once
            // she is out of sight or five seconds have passed; _inStorm is set even if no spot is
            // found, so there is no second try.
            if (!_inStorm && aboard && _map != null && _map.Ready && (!InSight || Time.time - _stormSince >= 5f))
            {
                _inStorm = true;
                Vector3 spot;
                Func<Vector3, bool> free = FreeOfCargo();
                // A bed's spot counts only when it is roofed; otherwise an interior spot clear of
                // cargo.
                if ((BedPlace(out spot) && _map.RoofedAt(spot)) || _map.Interior(out spot, free))
                {
                    _pos = spot;
                    _shownH = H(_pos);
                    _route = null;
                    _hunkered = false;
                    GalroLinPlugin.Log.LogInfo("GalroLin: the cat is riding out the storm at ship-local " + _pos.ToString("F2") + ".");
                }
            }
            // She hunkers once moved, or at once while the player is not aboard; the clip starts
            // at a random point.
            if (!_hunkered && (_inStorm || !aboard))
            {
                _hunkered = true;
                _anim.SetInteger("State", Hunker);
                _anim.Play("Hunker", 0, UnityEngine.Random.value);
                _state = Hunker;
            }
            _shiver = _hunkered;
            // Until she hunkers she crouches.
            return _hunkered ? Hunker : Crouch;
        }

        private void LeaveStorm()
        {
            // Called on every non-storm frame, it acts only on the first one after a storm.
            if (!_storming) return;
            _storming = false; _inStorm = false; _hunkered = false; _shiver = false;
            _roostUntil = Time.time + UnityEngine.Random.Range(5f, 20f);
            _noWay = true;
        }

        // rough seas: she meows now and then, trots to a nook if her map has one, and crouches
        private int InRoughSeas(bool aboard, float dt)
        {
            // Rough seas cancel any hunt or roost, and she only crouches while the player is away.
            _hunt = 0;
            _atRoost = _hasRoost = false;
            if (!aboard) return Crouch;
            // A meow every one to three minutes.
            if (Time.time >= _nextMeow) { _nextMeow = Time.time + UnityEngine.Random.Range(60f, 180f); Say(Meow()); }
            // The nook is searched once per rough spell, as soon as the map is ready.
            if (!_nookSet)
            {
                if (_map == null || !_map.Ready) return Crouch;
                _nookSet = true;
                _atNook = false;
                _route = null;
                _tripCheck = 0f;
                _hasNook = _map.Nook(_pos, 30f, out _nook, FreeOfCargo());
                GalroLinPlugin.Log.LogInfo("GalroLin: rough seas: the cat " + (_hasNook ? "makes for a cranny at " + _nook.ToString("F2") : "has nowhere better than where she is") + ".");
            }
            if (_hasNook && !_atNook)
            {
                // She trots there; if GoTo gives up, the spot she reached counts as the nook.
                if (GoTo(_nook, true, dt, out int gait)) _atNook = true;
                else return gait;
            }
            return Crouch;
        }

        // the calm sea: her map decides where she goes and where she settles
        private int InTheCalm(bool aboard, float dt)
        {
            // First calm frame after rough seas: a new roost in ten to forty seconds.
            if (_nookSet) { _nookSet = false; _roostUntil = Time.time + UnityEngine.Random.Range(10f, 40f); }
            if (_helloAt > 0f && Time.time >= _helloAt) { _helloAt = -1f; Say(Meow()); }
            // Starving, she curls up, gives up hunts and roosts, and meows every one to three
            // minutes.
            if (K != null && K.Starved)
            {
                _hunt = 0;
                _hasRoost = _atRoost = false;
                _roostUntil = Time.time + UnityEngine.Random.Range(5f, 20f);
                if (aboard && Time.time >= _nextMeow) { _nextMeow = Time.time + UnityEngine.Random.Range(60f, 180f); Say(Meow()); }
                return Curl;
            }
            if (_hunt > 0) return Hunting(aboard, dt);
            if (aboard && _map != null && _map.Ready)
            {
                // a hunt only while the boat is under way
                if (Time.time >= _nextHunt && UnderWay())
                {
                    // When no hunt can start, the next try is in a minute, overriding the wait
                    // StartHunt set.
                    if (StartHunt()) return Hunting(aboard, dt);
                    _nextHunt = Time.time + 60f;
                }
                if (Time.time >= _roostUntil) PickRoost();
                if (_hasRoost && !_atRoost)
                {
                    // On arrival _poseUntil is cleared so Resting picks a fresh pose at once.
                    if (GoTo(_roost, false, dt, out int gait)) { _atRoost = true; _poseUntil = 0f; }
                    else return gait;
                }
            }
            return Resting();
        }

        // a resting pose, picked anew when the last one runs out
        private int Resting()
        {
            // By day a roll of 0.6 picks Sit: Curl 30%, Lie 25%, Sit 20%, Groom 17%, Look 8%. At
            // night 85% curl and 15% lie. After grooming she always sits five to twenty seconds.
            if (Time.time >= _poseUntil)
            {
                // at night she mostly curls up asleep
                float hour = Sun.sun != null ? Sun.sun.localTime : 12f;
                float roll = UnityEngine.Random.value;
                bool night = hour >= 21f || hour < 6f;
                if (_pose == Groom) { _pose = Sit; _poseUntil = Time.time + UnityEngine.Random.Range(5f, 20f); }
                else if (night) { _pose = roll < 0.85f ? Curl : Lie; _poseUntil = Time.time + UnityEngine.Random.Range(90f, 300f); }
                else if (roll < 0.3f) { _pose = Curl; _poseUntil = Time.time + UnityEngine.Random.Range(60f, 240f); }
                else if (roll < 0.55f) { _pose = Lie; _poseUntil = Time.time + UnityEngine.Random.Range(30f, 120f); }
                else if (roll < 0.75f) { _pose = Sit; _poseUntil = Time.time + UnityEngine.Random.Range(20f, 80f); }
                else if (roll < 0.92f) { _pose = Groom; _poseUntil = Time.time + UnityEngine.Random.Range(6f, 12f); }
                else { _pose = Look; _poseUntil = Time.time + UnityEngine.Random.Range(5f, 10f); }
            }
            return _pose;
        }

        // a bed, a raised place or a spot of open deck she can reach
        private void PickRoost()
        {
            // The next roost pick is in three to seven minutes, unless the fallback below shortens
            // it.
            _roostUntil = Time.time + UnityEngine.Random.Range(180f, 420f);
            _route = null;
            Func<Vector3, bool> free = FreeOfCargo();
            var raised = new List<Vector3>();
            var open = new List<Vector3>();
            _map.Perches(raised);
            _map.OpenDeck(open, 4, free);
            bool hasBed = BedPlace(out Vector3 bed);
            // Order by one roll: below 0.3 a bed first; below 0.7 a raised place; then open deck,
            // raised places, and a bed last. A roll of 0.5 tries raised, open, raised, bed.
            float r = UnityEngine.Random.value;
            bool picked = r < 0.3f && hasBed && Try(bed, free);
            if (!picked && r < 0.7f) picked = TryAny(raised, free);
            if (!picked) picked = TryAny(open, free);
            if (!picked) picked = TryAny(raised, free);
            if (!picked && hasBed) picked = Try(bed, free);
            if (picked)
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat makes for a roost at ship-local " + _roost.ToString("F2") + ", " + raised.Count + " raised place(s) on her map" + (hasBed ? " and a bunk" : "") + ".");
                return;
            }
            // nothing reachable: out of sight and cut off from the main deck she is moved there; otherwise she stays and tries again in a minute
            if (!InSight && _map.MainDeck(out Vector3 mainSpot, free) && !_map.InReach(_pos, mainSpot))
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat was shut in at ship-local " + _pos.ToString("F2") + " - she has got out, to " + mainSpot.ToString("F2") + ".");
                _pos = mainSpot;
                _shownH = H(_pos);
            }
            else _roostUntil = Time.time + 60f;
            // Her current spot becomes a reached roost, so she rests where she is.
            _hasRoost = _atRoost = true;
            _roost = _pos;
        }

        /// <summary>
        /// Up to six places from a random start, wrapping: ten places from 8 tries 8, 9, 0, 1, 2,
        /// 3.
        /// </summary>
        private bool TryAny(List<Vector3> places, Func<Vector3, bool> free)
        {
            if (places.Count == 0) return false;
            int start = UnityEngine.Random.Range(0, places.Count);
            for (int i = 0; i < places.Count && i < 6; i++)
                if (Try(places[(start + i) % places.Count], free)) return true;
            return false;
        }

        /// <summary>
        /// A place must be free of cargo, in reach and routable; it then becomes her roost and the
        /// progress check restarts.
        /// </summary>
        private bool Try(Vector3 p, Func<Vector3, bool> free)
        {
            if (!free(p) || !_map.InReach(_pos, p)) return false;
            _map.Route(_pos, p, out bool ok);
            if (!ok) return false;
            _roost = p; _hasRoost = true; _atRoost = false; _tripCheck = 0f;
            return true;
        }

        // the nearest mapped spot to one of the boat's own beds
        private bool BedPlace(out Vector3 spot)
        {
            spot = _pos;
            bool found = false;
            float best = float.MaxValue;
            var beds = new List<Transform>();
            foreach (GPButtonBed b in Boat.GetComponentsInChildren<GPButtonBed>())
                if (b != null) beds.Add(b.transform);
            foreach (ShipItem i in ItemsAboard())
                if (i is ShipItemBed) beds.Add(i.transform);
            foreach (Transform bt in beds)
            {
                Collider c = bt.GetComponent<Collider>();
                Vector3 at = WorldBoat.InverseTransformPoint(c != null && c.enabled && c.gameObject.activeInHierarchy ? c.bounds.center : bt.position);
                if (_map.NearestSpot(at, 3, 0.45f, out Vector3 near))
                {
                    float d = Flat(near - _pos).sqrMagnitude;
                    if (d < best) { best = d; spot = near; found = true; }
                }
            }
            return found;
        }

        // whether the boat is moving; the home boat always counts
        private bool UnderWay()
        {
            // Another boat counts as under way above 0.5 m/s on its own or a parent rigidbody;
            // without one it never does.
            if (Boat is HomeRefs) return true;
            var rb = Boat.GetComponent<Rigidbody>();
            if (rb == null) rb = Boat.GetComponentInParent<Rigidbody>();
            return rb != null && rb.velocity.magnitude > 0.5f;
        }

        // a hunt by food, a crate, a large bottle or a hatch, from a spot beside it that she can reach
        private bool StartHunt()
        {
            // The next hunt is pushed four to ten minutes out whether or not this one starts.
            _nextHunt = Time.time + UnityEngine.Random.Range(240f, 600f);
            var marks = new List<Vector4>();   // centre and reach of each thing
            foreach (ShipItem i in ItemsAboard())
                if (i is ShipItemFood || i is ShipItemCrate || i is ShipItemBottle b && b.GetCapacity() >= 30f) marks.Add(Extent(i));
            // the boat's hatches
            foreach (GPButtonTrapdoor h in Boat.GetComponentsInChildren<GPButtonTrapdoor>())
                if (h != null) { Vector3 m = WorldBoat.InverseTransformPoint(h.transform.position); marks.Add(new Vector4(m.x, m.y, m.z, 0.3f)); }
            if (marks.Count == 0) return false;
            int start = UnityEngine.Random.Range(0, marks.Count);
            for (int k = 0; k < marks.Count && k < 6; k++)
            {
                Vector4 b = marks[(start + k) % marks.Count];
                var at = new Vector3(b.x, b.y, b.z);
                // She stands on her own side of the thing; if she is on top of it, along the
                // boat's long axis.
                Vector3 away = Flat(_pos - at);
                away = away.sqrMagnitude > 1e-4f ? away.normalized : Flat(LongAxis()).normalized;
                // The stand-off is reach + 0.35 + 0.6 × size: a crate of reach 0.3 at size one
                // puts her 1.25 m off, at the nearest mapped spot she can route to.
                if (_map.NearestSpot(at + away * (b.w + 0.35f + 0.6f * Size), 4, 1.5f, out Vector3 spot) && _map.InReach(_pos, spot))
                {
                    _map.Route(_pos, spot, out bool ok);
                    if (!ok) continue;
                    _huntAt = at;
                    _huntSpot = spot;
                    _hunt = 1;
                    _atRoost = _hasRoost = false;
                    _route = null;
                    _tripCheck = 0f;
                    GalroLinPlugin.Log.LogInfo("GalroLin: the cat goes hunting, by something at ship-local " + at.ToString("F2") + ".");
                    return true;
                }
            }
            return false;
        }

        // a hunt now, if there is something she can reach
        internal void HuntNow()
        {
            // Shows a note when the map is not ready or nothing reachable is found.
            if (_map == null || !_map.Ready || !StartHunt()) GalroLinPlugin.Note("There is nothing for her to hunt by that she can reach.");
        }

        // walk up, look at it, pounce - and play when the animation comes to it
        private int Hunting(bool aboard, float dt)
        {
            // If the player leaves, the hunt ends and she rests.
            if (!aboard) { _hunt = 0; return Resting(); }
            switch (_hunt)
            {
                case 1:
                    // Stage 1 walks to the spot; on arrival stage 2 begins with 1.5 s to look it
                    // over.
                    if (GoTo(_huntSpot, false, dt, out int gait)) { _hunt = 2; _huntTurn = Time.time + 1.5f; return Idle; }
                    else return gait;
                case 2:
                    if (AnimIs("Idle")) Turn(_huntAt - _pos, 160f * dt);
                    // The leap is planned only while idle and after the look-over.
                    if (Time.time >= _huntTurn && AnimIs("Idle")) { _hunt = 3; PlanLeap(); }
                    return Idle;
                case 3:
                    // Stage 3 asks for Pounce until the animator enters it.
                    if (AnimIs("Pounce")) { _hunt = 4; return Idle; }
                    return Pounce;
                default:
                    // Stage 4 carries her during the pounce, plays the sound and counts the catch
                    // once, and ends the hunt when the animator is back in Idle.
                    if (AnimIs("Pounce")) CarryLeap();
                    else if (AnimIs("Play"))
                    {
                        if (!_playSaid) { _playSaid = true; Say("cat_play"); if (K != null) K.CaughtMouse(); }
                    }
                    else if (AnimIs("Idle")) { _hunt = 0; _roostUntil = 0f; }   // nothing to play with - the next pose
                    return Idle;
            }
        }

        // the pounce: the longest of three reaches whose landing is clear, open on her map and free of cargo
        private void PlanLeap()
        {
            // She turns to face the thing before the landing is chosen.
            _leaps = false; _playSaid = false;
            _leapFrom = _pos;
            Vector3 dir = Flat(_huntAt - _pos);
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : _fwd;
            _fwd = dir;
            Func<Vector3, bool> free = FreeOfCargo();
            // Reaches of 100%, 70% and 45% of 0.6 × size, so 0.6, 0.42 and 0.27 m at size one; the
            // first landing that is clear, open in a straight line on the map and free of cargo
            // wins, else she pounces on the spot.
            foreach (float reach in new[] { 1f, 0.7f, 0.45f })
            {
                if (LeapClear(dir, LeapM * Size * reach, LeapHigh * Size, out Vector3 land) && _map.LineOpen(_pos, land) && free(land))
                    { _leapTo = land; _leaps = true; break; }
            }
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat pounces " + (_leaps ? Flat(_leapTo - _leapFrom).magnitude.ToString("F2") + " m" : "on the spot: no clear way ahead") + ".");
        }

        // carried along the pounce line between its frames
        private void CarryLeap()
        {
            // Normalized time × 82 gives the frame; between frames 46 and 59 she moves along the
            // line, so normalized time 0.64 is frame 52.5, about halfway.
            if (!_leaps) return;
            float frame = _anim.GetCurrentAnimatorStateInfo(0).normalizedTime * PounceFrames;
            _pos = Vector3.Lerp(_leapFrom, _leapTo, Mathf.Clamp01((frame - LeapStartFrame) / (LeapEndFrame - LeapStartFrame)));
        }

        // a hidden trigger box to click her, and to feed her with held food
        private void MakeClickBox()
        {
            // A child of the holder on the world-button layer with a hidden renderer and a
            // trigger; its button opens the board on click, gives the look text, and feeds her
            // through the keeper when clicked with a held item.
            var holder = new GameObject("click her");
            holder.transform.SetParent(transform, false);
            holder.layer = GalroLinPlugin.WorldButtonLayer();
            holder.AddComponent<MeshFilter>();
            holder.AddComponent<MeshRenderer>().enabled = false;
            _box = holder.AddComponent<BoxCollider>();
            _box.isTrigger = true;
            holder.transform.localScale = Vector3.one * Size;
            DogButton b = holder.AddComponent<DogButton>();
            b.click = Stroke;
            b.look = LookText;
            b.itemClick = held => K != null && K.FeedAboard(held);
            SizeBox();
        }

        // the box fitted to her pose
        private void SizeBox()
        {
            if (_box == null) return;
            // Four box shapes by pose; the default covers walking, trotting, looking, pouncing and
            // idle.
            switch (_state)
            {
                case Curl:
                case Hunker:
                    _box.center = new Vector3(0f, 0.09f, 0f); _box.size = new Vector3(0.36f, 0.2f, 0.36f); break;
                case Lie:
                case Crouch:
                    _box.center = new Vector3(0f, 0.12f, 0f); _box.size = new Vector3(0.2f, 0.26f, 0.55f); break;
                case Sit:
                case Groom:
                    _box.center = new Vector3(0f, 0.19f, 0.02f); _box.size = new Vector3(0.2f, 0.4f, 0.36f); break;
                default:
                    _box.center = new Vector3(0f, 0.18f, 0f); _box.size = new Vector3(0.16f, 0.38f, 0.56f); break;
            }
        }

        /// <summary>
        /// The first that holds of starving, storm, rough seas, hunting, asleep or washing names
        /// what she does; food is shown only when feeding is on.
        /// </summary>
        private string LookText()
        {
            string what = K != null ? K.Called : "The ship's cat";
            string doing = K != null && K.Starved ? "starving - hold food and click her"
                           : _severe ? "riding out the storm"
                           : _rough ? "hiding from the sea"
                           : _hunt > 0 ? (AnimIs("Play") ? "playing with what she caught" : "hunting")
                           : _state == Curl ? "asleep" : _state == Groom ? "washing" : "keeping the rats down";
            return what + "\n" + doing + (K != null && K.FeedingOn ? ", food " + Mathf.RoundToInt(K.Food) + "%" : "") + "\nclick for her board";
        }

        // click her: her board shows beside her for fifteen seconds, a second click hides it
        private void Stroke()
        {
            // In a storm she refuses; otherwise a click toggles the board, built on first use.
            if (_severe) { GalroLinPlugin.Note("She will not come out until the storm passes."); return; }
            if (_board != null && _board.activeSelf) { _board.SetActive(false); return; }
            if (_board == null) BuildBoard();
            _board.SetActive(true);
            _boardUntil = Time.time + PetSeconds;
            ShowFood();
            PlaceBoard();
        }

        // petted from the board, when you are within reach and she is not hunting
        private void GetPetted()
        {
            // Any press closes the board; petting needs the player aboard, within 2.5 m flat, and
            // no hunt under way.
            if (_board != null) _board.SetActive(false);
            if (!PlayerAboard(out Vector3 pl))
            {
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat's Pet clicked: you are not with her.");
                return;
            }
            float d = Flat(pl - _pos).magnitude;
            if (d > PetReach)
            {
                GalroLinPlugin.Note("Get closer to pet her.");
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat's Pet clicked: you are " + d.ToString("F1") + " m off, the reach is " + PetReach.ToString("F1") + " m.");
                return;
            }
            if (_hunt != 0)
            {
                GalroLinPlugin.Note((K != null ? K.Called : "The cat") + " is busy hunting.");
                GalroLinPlugin.Log.LogInfo("GalroLin: the cat's Pet clicked: she is hunting.");
                return;
            }
            _petUntil = Time.time + PetSeconds;
            // Her route is dropped so the petting branch in Update holds her still.
            _route = null;
            GalroLinPlugin.Note((K != null ? K.Called : "The cat") + " purrs.");
            GalroLinPlugin.Log.LogInfo("GalroLin: the cat is petted, pose state " + _state + ", " + d.ToString("F1") + " m from you.");
        }

        // she meows and her board's food bar is brought up to date
        internal void Thanks()
        {
            // A meow and a refreshed food bar.
            Say(Meow());
            ShowFood();
        }

        // the board: the food plate with its bar, and the pet plate below it
        private void BuildBoard()
        {
            // Built once and kept as a child of the holder, then shown and hidden.
            _board = new GameObject("her food");
            _board.transform.SetParent(transform, false);
            Font f = GalroLinPlugin.GameFont();
            Material t = GalroLinPlugin.TextMat(f);
            GameObject plate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The plate keeps a trigger collider so it can be looked at; the lambda reads the food
            // each time it is asked.
            plate.GetComponent<BoxCollider>().isTrigger = true;
            plate.name = "plate";
            plate.layer = GalroLinPlugin.WorldButtonLayer();
            plate.transform.SetParent(_board.transform, false);
            plate.transform.localScale = new Vector3(0.30f, 0.08f, 0.012f);
            plate.GetComponent<MeshRenderer>().sharedMaterial = GalroLinPlugin.Plain(new Color(0.78f, 0.72f, 0.58f), 0.08f);
            plate.AddComponent<DogButton>().look = () => K != null && K.FeedingOn ? "Food " + Mathf.RoundToInt(K.Food) + "%: hold food and click her to feed her" : "She needs no feeding (F1)";
            var cap = new GameObject("label");
            cap.transform.SetParent(_board.transform, false);
            // The plate's front face is at -0.006, so the label at -0.0075 lies just in front of
            // it.
            cap.transform.localPosition = new Vector3(0f, 0.016f, -0.0075f);
            TextMesh tm = cap.AddComponent<TextMesh>();
            tm.text = "Food";
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontSize = 48;
            tm.characterSize = 0.0085f;
            tm.color = new Color(0.06f, 0.05f, 0.04f);
            if (f != null) { tm.font = f; if (t != null) cap.GetComponent<MeshRenderer>().sharedMaterial = t; }
            // Local builder for the bars; their colliders are removed, so only the plates take
            // clicks.
            Transform Bar(string nm, Material m, Vector3 at, Vector3 size)
            {
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(g.GetComponent<BoxCollider>());
                g.name = nm;
                g.transform.SetParent(_board.transform, false);
                g.transform.localPosition = at;
                g.transform.localScale = size;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
                return g.transform;
            }

            Bar("food bar", GalroLinPlugin.Plain(new Color(0.22f, 0.18f, 0.13f), 0.05f), new Vector3(0f, -0.018f, -0.0065f), new Vector3(0.26f, 0.024f, 0.002f));
            // The fill sits at -0.0085, in front of its dark backing at -0.0065.
            _foodFill = Bar("food fill", GalroLinPlugin.Plain(new Color(0.42f, 0.50f, 0.22f), 0.05f), new Vector3(0f, -0.018f, -0.0085f), new Vector3(0.25f, 0.016f, 0.002f));
            _foodFillR = _foodFill.GetComponent<Renderer>();
            // the pet plate, below the food plate and of the same look
            GameObject pet = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pet.GetComponent<BoxCollider>().isTrigger = true;
            pet.name = "pet plate";
            pet.layer = GalroLinPlugin.WorldButtonLayer();
            pet.transform.SetParent(_board.transform, false);
            // The pet plate sits 0.095 below the food plate and shares its material.
            pet.transform.localPosition = new Vector3(0f, -0.095f, 0f);
            pet.transform.localScale = new Vector3(0.30f, 0.08f, 0.012f);
            pet.GetComponent<MeshRenderer>().sharedMaterial = plate.GetComponent<MeshRenderer>().sharedMaterial;
            DogButton pb = pet.AddComponent<DogButton>();
            pb.click = GetPetted;
            pb.look = () => "Pet her";
            var petLabel = new GameObject("pet label");
            petLabel.transform.SetParent(_board.transform, false);
            petLabel.transform.localPosition = new Vector3(0f, -0.095f, -0.0075f);
            TextMesh pt = petLabel.AddComponent<TextMesh>();
            pt.text = "Pet";
            pt.anchor = TextAnchor.MiddleCenter;
            pt.alignment = TextAlignment.Center;
            pt.fontSize = 48;
            pt.characterSize = 0.0115f;
            pt.color = new Color(0.06f, 0.05f, 0.04f);
            if (f != null) { pt.font = f; if (t != null) petLabel.GetComponent<MeshRenderer>().sharedMaterial = t; }
        }

        /// <summary>
        /// The fill is 0.25 wide times the food fraction (at least 0.001) and shifted to keep its
        /// left edge at -0.125: food 40 gives width 0.1 centred at -0.075. Below 25% it turns red.
        /// </summary>
        private void ShowFood()
        {
            if (_foodFill == null || K == null) return;
            float k = Mathf.Clamp01(K.Food / 100f);
            float full = 0.25f;
            _foodFill.localScale = new Vector3(Mathf.Max(0.001f, full * k), 0.016f, 0.002f);
            _foodFill.localPosition = new Vector3(-full * 0.5f + full * k * 0.5f, -0.018f, -0.0085f);
            if (_foodFillR != null) _foodFillR.sharedMaterial.color = k < 0.25f ? new Color(0.55f, 0.16f, 0.1f) : new Color(0.42f, 0.5f, 0.22f);
        }

        // beside her, facing the camera - hidden once its time is up, the camera is far off or a storm is on
        private void PlaceBoard()
        {
            // Hidden once its time is up, with no camera, beyond 6 m, or in a storm.
            if (_board == null || !_board.activeSelf) return;
            Camera cam = Camera.main;
            if (cam == null || Time.time > _boardUntil || Vector3.Distance(cam.transform.position, transform.position) > 6f || _severe) { _board.SetActive(false); return; }
            Vector3 to = cam.transform.position - transform.position;
            to.y = 0f;
            // Offsets: 0.42 × size up, 0.12 toward the camera and 0.26 × size to the side along up
            // × the camera direction.
            Vector3 right = Vector3.Cross(Vector3.up, to.sqrMagnitude > 1e-4f ? to.normalized : transform.forward);
            _board.transform.position = transform.position + Vector3.up * (0.42f * Size) + (to.sqrMagnitude > 1e-4f ? to.normalized : transform.forward) * 0.12f + right * (0.26f * Size);
            Vector3 face = _board.transform.position - cam.transform.position;
            // Its forward points away from the camera, so its face is turned toward the player.
            if (face.sqrMagnitude > 1e-4f) _board.transform.rotation = Quaternion.LookRotation(face, Vector3.up);
            if (Time.time >= _foodAt) { _foodAt = Time.time + 0.5f; ShowFood(); }
        }

        // two sources, so that she can meow while she purrs
        private void MakeVoice()
        {
            // Both sources are fully 3D with linear fall-off from 0.6 to 12 m and no Doppler; the
            // clips load through a coroutine on the plugin.
            _voice = gameObject.AddComponent<AudioSource>();
            _purr = gameObject.AddComponent<AudioSource>();
            foreach (AudioSource s in new[] { _voice, _purr })
            {
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Linear;
                s.minDistance = 0.6f;
                s.maxDistance = 12f;
                s.playOnAwake = false;
                s.dopplerLevel = 0f;
            }
            if (GalroLinPlugin.Instance != null) GalroLinPlugin.Instance.StartCoroutine(DogSounds.LoadCat());
        }

        // the sound volume setting, scaled down
        private float Volume
        {
            // The setting clamped to 0..1, or 0.7 without a keeper, times 0.45: 0.7 gives 0.315.
            get { return (K != null ? Mathf.Clamp01(K.SoundVolume.Value) : 0.7f) * 0.45f; }
        }

        // eight meows, one picked at random
        private static readonly string[] Meows = { "cat_meow1", "cat_meow2", "cat_meow3", "cat_meow4", "cat_meow5", "cat_meow6", "cat_meow7", "cat_meow8" };
        /// <summary>
        /// One of the eight meow names, picked at random.
        /// </summary>
        private static string Meow() => Meows[UnityEngine.Random.Range(0, Meows.Length)];

        private void Say(string sound)
        {
            // Silent until the clip has loaded.
            AudioClip c = DogSounds.Clip(sound);
            if (c != null && _voice != null) _voice.PlayOneShot(c, Volume);
        }

        // paused and resumed with the game
        private void Hush(bool hush)
        {
            // Acts only on a change, so paused sources are not paused again each frame.
            if (hush == _hushed || _purr == null) return;
            _hushed = hush;
            foreach (AudioSource s in new[] { _voice, _purr })
            {
                if (hush) s.Pause();
                else s.UnPause();
            }
        }

        // purring while petted: the soft and the deep purr in turn, faded in and out
        private void UpdateVoice(bool purr, float dt)
        {
            // Fades the purr out at one volume unit a second when not petted; while petted, each
            // finished clip is followed by the other one, keeping the volume it had, so only the
            // first of a petting fades in.
            if (_purr == null) return;
            if (!purr)
            {
                if (!_purr.isPlaying) { _purring = false; return; }
                _purr.volume = Mathf.MoveTowards(_purr.volume, 0f, dt);
                if (_purr.volume <= 0f) { _purr.Stop(); _purring = false; }
                return;
            }
            if (!_purr.isPlaying)
            {
                _purrSoft = !_purrSoft;
                AudioClip c = DogSounds.Clip(_purrSoft ? "cat_purr_soft" : "cat_purr");
                if (c == null) return;   // no clip loaded
                _purr.clip = c;
                if (!_purring) _purr.volume = 0f;
                _purring = true;
                _purr.Play();
            }
            _purr.volume = Mathf.MoveTowards(_purr.volume, Volume, dt);
        }

        // after the animator: the board placed, and shivering while hunkered in the storm
        private void LateUpdate()
        {
            // Runs after the animator: the board follows her, and in the storm the model gets a
            // small fast jiggle under one degree, reset to no rotation when the storm ends.
            if (_model == null) return;
            PlaceBoard();
            if (_shiver)
            {
                float t = Time.time;
                _model.transform.localRotation = Quaternion.Euler(Mathf.Sin(t * 41f) * 0.7f, Mathf.Sin(t * 31f) * 0.6f, Mathf.Sin(t * 57f) * 0.9f);
            }
            else if (_model.transform.localRotation != Quaternion.identity) _model.transform.localRotation = Quaternion.identity;
        }
    }
}
