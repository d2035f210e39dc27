using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GalroLin
{
    // The booby's look over a ship: the mast tops, platforms and yard ends up high, the bow, the rails
    // within your reach, open deck and a low place. All of it is read on the walk copy with DeckMap's
    // rays: each mast down its axis, then the hull in cuts across the beam with the rigging left out.
    // Points on the hull are in the frame that boatModel and the walk copy share. It changes nothing.
    internal class BirdPerches
    {
        private const float Cut = 1f;             // between the cuts across the beam
        private const float SpotSpacing = 0.75f;  // between deck spots along a cut
        private const float Flat = 0.3f;          // a deck spot is level this far round it
        private const float Inboard = 0.6f;       // and this far in from the side
        private const float Reach = 3f, TooClose = 0.7f, Above = 2.2f, Below = 0.5f;   // within your reach of your feet
        private const float Chest = 1.2f;         // and in sight from your chest
        private const float Clear = 0.5f;         // a deck spot is clear with no item this close
        private const float Hover = 4f;           // how high over the bow she hangs
        private const float MinSpar = 1.5f, Slender = 4f;   // a spar is this long at least, and this many times its thickness
        private const float OnTheMast = 0.6f;     // a yard crosses its mast: its middle is this close to the mast
        private const float OffTheEnd = 0.15f;    // she sits this far in from a spar's end
        private const float MinPlatform = 0.8f, ThinPlatform = 0.4f;

        internal readonly List<BirdPerch> All = new List<BirdPerch>();
        internal readonly List<Vector3> DeckSpots = new List<Vector3>();
        internal Vector3 DeckMiddle, HoverLocal;
        internal Vector3 BowLocal = Vector3.forward;
        internal Vector3 UpLocal = Vector3.up;
        internal float HalfBeam;

        private readonly BoatRefs _boat;
        private readonly bool _onYards;
        private readonly Transform _model, _walk;
        private readonly Func<Collider, bool> _mine, _hull;
        private readonly HashSet<Collider> _rigging = new HashSet<Collider>();
        private readonly List<Vector3> _found = new List<Vector3>(4);
        private readonly List<string> _notRails = new List<string>();
        private Vector3 _across;                  // to starboard
        private float _lo, _hi, _middle, _centre, _cutReach;   // heights read; the middle along and across; how far out a cut reads

        /// <summary>
        /// Shared by every instance and every cast here. A cast meeting more than 64 colliders
        /// keeps only 64 of them, in no promised order.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[64];

        internal BirdPerches(BoatRefs boat, bool onYards)
        {
            _boat = boat;
            _onYards = onYards;
            _model = boat.boatModel != null ? boat.boatModel : boat.transform;
            _walk = boat.walkCol;
            Transform walk = _walk;
            _mine = c => c != null && !c.isTrigger && walk != null && c.transform.IsChildOf(walk) && c != Refs.charController;
            // _mine is the walk copy's own solid colliders, never the player's controller. _hull
            // is the same less what Rigging has marked, so its answer changes as the masts are
            // read.
            _hull = c => _mine(c) && !_rigging.Contains(c);
        }

        internal IEnumerator Find()
        {
            // With no walk copy, or no enabled collider in it, nothing is found and All stays
            // empty.
            if (_walk == null || !DeckWalker.BoundsOf(_walk, out Vector3 min, out Vector3 max)) yield break;

            // The hull's axes: its up as the walk copy stands, and of the two level axes the one it is
            // longer along, turned the way the ship heads.
            UpLocal = Square(_walk.InverseTransformDirection(Vector3.up).normalized);
            Vector3 up = UpLocal;
            // The level axis is the frame's forward with its up part taken out. When up lies close
            // to forward (less than 0.5 left, squared), the frame's up is flattened instead.
            Vector3 f = Vector3.forward - up * Vector3.Dot(Vector3.forward, up);
            Vector3 level = f.sqrMagnitude > 0.5f ? f.normalized : (Vector3.up - up * Vector3.Dot(Vector3.up, up)).normalized;
            Vector3 side = Vector3.Cross(up, level);
            // The longer extent of the box is the bow axis. Example: a box 12 m along level and 4
            // m along side makes level the bow.
            BowLocal = Mathf.Abs(Vector3.Dot(max - min, level)) >= Mathf.Abs(Vector3.Dot(max - min, side)) ? level : side;
            // Turned to point where the boat's own forward points, read in the model's frame.
            if (Vector3.Dot(_model.InverseTransformDirection(_boat.transform.forward), BowLocal) < 0f) BowLocal = -BowLocal;
            _across = Vector3.Cross(UpLocal, BowLocal);

            float aft = float.MaxValue, fore = float.MinValue, port = float.MaxValue, starboard = float.MinValue;
            _lo = float.MaxValue;
            _hi = float.MinValue;
            // The box's eight corners, one per value of k: bit 0 picks x, bit 1 picks y, bit 2
            // picks z.
            for (int k = 0; k < 8; k++)
            {
                Vector3 corner = new Vector3((k & 1) == 0 ? min.x : max.x, (k & 2) == 0 ? min.y : max.y, (k & 4) == 0 ? min.z : max.z);
                aft = Mathf.Min(aft, Vector3.Dot(corner, BowLocal));
                fore = Mathf.Max(fore, Vector3.Dot(corner, BowLocal));
                port = Mathf.Min(port, Vector3.Dot(corner, _across));
                starboard = Mathf.Max(starboard, Vector3.Dot(corner, _across));
                _lo = Mathf.Min(_lo, Vector3.Dot(corner, UpLocal));
                _hi = Mathf.Max(_hi, Vector3.Dot(corner, UpLocal));
            }
            // Half a metre added each way, so rays start above everything and run on past the
            // bottom.
            _lo -= 0.5f;
            _hi += 0.5f;
            // Example: port at -2 m and starboard at 2 m give cuts reading 2.3 m out from the
            // centre.
            _cutReach = (starboard - port) * 0.5f + 0.3f;
            _middle = (aft + fore) * 0.5f;
            _centre = (port + starboard) * 0.5f;
            // Each yield hands the rest to the next frame, so a ship is read over several frames.
            yield return null;

            // The masts, and what they carry up there.
            if (_boat.masts != null)
            {
                // The masts come before the cuts. Rigging fills _rigging, which _hull leaves out,
                // so tops and yards are not read below as rail or deck.
                foreach (Mast mast in _boat.masts)
                {
                    if (mast == null || !mast.gameObject.activeInHierarchy) continue;
                    Rigging(mast);
                    yield return null;
                }
            }
            float mid = Top(_middle, _centre);
            // Where nothing stands under the middle, the top of the box is used (_hi less its
            // margin).
            DeckMiddle = At(_middle, _centre, float.IsNaN(mid) ? _hi - 0.5f : mid);

            // Cuts across the beam: the rails out at each side, and clear deck between them. The hull's
            // half beam is the furthest out a cut meets it.
            for (float a = aft + Cut * 0.5f; a < fore; a += Cut)
            {
                // The cuts fall half a cut in from each end. Example: aft -6 m and fore 6 m give
                // cuts at -5.5, -4.5 … 5.5. narrow is the nearer side's edge and bounds the deck
                // spots.
                float narrow = float.MaxValue;
                for (int s = -1; s <= 1; s += 2)
                {
                    // edge is the furthest out this side's hull is met; it stays 0 where none is
                    // met.
                    float sign = s, edge = 0f;
                    List<KeyValuePair<float, float>> steps = RailWalk.Along(r =>
                    {
                        float h = Band(a, _centre + sign * r, 0f, sign);
                        // Band reads a quarter step either side of r, so a hit may lie that far
                        // further out.
                        if (!float.IsNaN(h)) edge = Mathf.Max(edge, r + RailWalk.Step * 0.25f);
                        return h;
                    }, _cutReach);
                    narrow = Mathf.Min(narrow, edge);
                    HalfBeam = Mathf.Max(HalfBeam, edge);
                    // Where RailWalk found nothing, rail is a zero pair and is never used.
                    KeyValuePair<float, float> rail = steps.Count > 0 ? steps[steps.Count - 1] : new KeyValuePair<float, float>(0f, 0f);
                    string name = s < 0 ? "port" : "starboard";
                    // The last step counts as a rail only at least halfway out to the edge.
                    // Example: an edge at 2 m needs a rail at 1 m or beyond. Otherwise a side that
                    // rises is logged as not a rail.
                    if (steps.Count > 0 && rail.Key >= edge * 0.5f)
                        Add(PerchKind.Near, _model, At(a, _centre + sign * rail.Key, rail.Value), -_across * sign, "the " + name + " rail");
                    else if (Profile(a, sign, out string heights))
                        _notRails.Add(name + " at " + a.ToString("F1") + " m:" + heights);
                }
                // Five spots across, 0.75 m apart. Example: narrow 2 m leaves 1.4 m, so -0.75, 0
                // and 0.75 are kept and ±1.5 is dropped.
                for (int k = -2; k <= 2; k++)
                {
                    float b = k * SpotSpacing;
                    if (Mathf.Abs(b) > narrow - Inboard) continue;
                    // Read with the rigging counted, so what hangs over a spot reads as its top
                    // rather than the deck under it.
                    float h = Top(a, _centre + b, true);
                    if (float.IsNaN(h) || !Level(a, _centre + b, h)) continue;
                    Vector3 spot = At(a, _centre + b, h);
                    DeckSpots.Add(spot);
                    Add(PerchKind.Deck, _model, spot, BowLocal, "the deck");
                }
                yield return null;
            }

            // The bow: the rail across it on the centreline, or else the foremost deck there; what is too
            // narrow to be the hull (a bowsprit) is no deck.
            Func<float, float> stem = r => Wide(_middle + r) ? Band(_middle + r, _centre, 1f, 0f) : float.NaN;
            // stem reads only where the hull is wide either side of the centreline, so a bowsprit
            // yields no height.
            List<KeyValuePair<float, float>> ahead = RailWalk.Along(stem, fore - _middle);
            // Fallback: the top of the box at the fore end, used only if no wide floor is met
            // below.
            Vector3 bow = At(fore, _centre, _hi - 0.5f);
            if (ahead.Count > 0)
                bow = At(_middle + ahead[ahead.Count - 1].Key, _centre, ahead[ahead.Count - 1].Value);
            else
            {
                // Stepping aft from the fore end, the first place where the hull is wide.
                for (float r = fore - _middle; r > 0f; r -= RailWalk.Step)
                {
                    float h = stem(r);
                    if (float.IsNaN(h)) continue;
                    bow = At(_middle + r, _centre, h);
                    break;
                }
            }
            Add(PerchKind.Bow, _model, bow, BowLocal, "the bow");
            // She hangs 4 m above the bow, along the hull's up.
            HoverLocal = bow + UpLocal * Hover;
            yield return null;

            // Her low place: the lowest clear deck, the most walled in of it.
            Vector3 low = Vector3.zero;
            float lowest = float.MaxValue;
            // Starting at -1, any spot wins the first time. With no deck spots, no low perch is
            // added. Ties keep the earlier spot.
            int walls = -1;
            foreach (Vector3 spot in DeckSpots)
                lowest = Mathf.Min(lowest, Vector3.Dot(spot, UpLocal));
            foreach (Vector3 spot in DeckSpots)
            {
                // Spots within 10 cm of the lowest all count as lowest.
                if (Vector3.Dot(spot, UpLocal) > lowest + 0.1f) continue;
                int n = Walls(spot);
                if (n > walls)
                {
                    walls = n;
                    low = spot;
                }
            }
            if (walls >= 0) Add(PerchKind.Low, _model, low, BowLocal, "her low place");
        }

        // A mast, read down its axis on the walk copy: its top, and what it carries up there - a platform and,
        // when she may use them, the yards that cross it.
        private void Rigging(Mast mast)
        {
            Vector3 foot = _model.InverseTransformPoint(mast.transform.position);
            float along = Vector3.Dot(foot, BowLocal), across = Vector3.Dot(foot, _across);
            Vector3 up = _walk.TransformDirection(UpLocal);
            // One ray down the window's full height from its top, at the mast's foot. Hits come
            // back unsorted.
            int n = Physics.RaycastNonAlloc(_walk.TransformPoint(At(along, across, _hi)), -up, _hits, _hi - _lo, -1, QueryTriggerInteraction.Ignore);
            int top = -1;
            float deck = float.MaxValue;       // the lowest floor the ray meets
            for (int k = 0; k < n; k++)
            {
                if (!_mine(_hits[k].collider)) continue;
                // The nearest hit is searched for, since the buffer is not ordered. It is the
                // first thing met from above: the mast's top.
                if (top < 0 || _hits[k].distance < _hits[top].distance) top = k;
                deck = Mathf.Min(deck, H(_hits[k].point));
            }
            if (top < 0 || H(_hits[top].point) < deck + 2f) return;   // no mast stands there in the walk copy
            Add(PerchKind.Mast, mast.transform, _walk.InverseTransformPoint(_hits[top].point), BowLocal, "the top of the " + mast.name);
            // The top is marked as rigging, so neither the cuts nor InSight count it as hull.
            _rigging.Add(_hits[top].collider);

            Vector3[] axes = new Vector3[3];
            float[] lengths = new float[3];
            List<Collider> carried = new List<Collider>();
            for (int k = 0; k < n; k++)
                if (k != top && _mine(_hits[k].collider) && H(_hits[k].point) >= deck + 2f) carried.Add(_hits[k].collider);
            foreach (Collider c in carried)
            {
                // Marked before measuring, so even a part that cannot be measured stays out of the
                // hull.
                _rigging.Add(c);
                if (!Measure(c, axes, lengths, out Vector3 middle)) continue;
                // l is the longest axis; ties go to the lower index.
                int l = lengths[0] >= lengths[1] && lengths[0] >= lengths[2] ? 0 : lengths[1] >= lengths[2] ? 1 : 2;
                // v is an axis within about 26° of up. A part with none is skipped.
                int v = Mathf.Abs(Vector3.Dot(axes[0], up)) > 0.9f ? 0 : Mathf.Abs(Vector3.Dot(axes[1], up)) > 0.9f ? 1 : Mathf.Abs(Vector3.Dot(axes[2], up)) > 0.9f ? 2 : -1;
                if (v < 0) continue;
                Vector3 bow = _walk.TransformDirection(BowLocal);
                // Example: a 6 m by 0.3 by 0.3 spar passes (6 ≥ 1.5 and 6 ≥ 4 × 0.3). A 2 m by 1 m
                // board does not.
                if (l != v && lengths[l] >= MinSpar && lengths[l] >= Slender * Mathf.Max(lengths[(l + 1) % 3], lengths[(l + 2) % 3]))
                {
                    // a yard: she sits on its ends and swings with it
                    Vector3 off = _walk.InverseTransformPoint(middle) - foot;
                    // Only yards whose middle lies within 0.6 m of the mast line, measured level.
                    // With _onYards off a yard gives no perch, yet it still stays out of the hull.
                    if (!_onYards || (off - UpLocal * Vector3.Dot(off, UpLocal)).magnitude > OnTheMast) continue;
                    Vector3 fwd = bow - axes[l] * Vector3.Dot(bow, axes[l]);
                    // A yard lying along the bow leaves nothing of it; she then faces level across
                    // the yard.
                    fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.Cross(axes[l], up);
                    // The model part of the same name, so her perch swings with the yard.
                    Transform yard = InModel(c.name, mast.transform);
                    for (int e = -1; e <= 1; e += 2)
                    {
                        // Example: a 6 m yard puts its ends 2.85 m either side of its middle, each
                        // set on its top surface.
                        Vector3 end = _walk.InverseTransformPoint(OnTop(c, middle + axes[l] * (e * (lengths[l] * 0.5f - OffTheEnd)), up));
                        Add(PerchKind.Yard, yard, end, _walk.InverseTransformDirection(fwd),
                            "the " + (Vector3.Dot(end - foot, _across) > 0f ? "starboard" : "port") + " end of the " + c.name);
                    }
                }
                else if (lengths[v] <= ThinPlatform && lengths[(v + 1) % 3] >= MinPlatform && lengths[(v + 2) % 3] >= MinPlatform)
                {
                    // a platform: on its top, out towards the bow
                    int o = Mathf.Abs(Vector3.Dot(axes[(v + 1) % 3], bow)) >= Mathf.Abs(Vector3.Dot(axes[(v + 2) % 3], bow)) ? (v + 1) % 3 : (v + 2) % 3;
                    // The platform's edge towards the bow. Example: 2 m long that way puts it 0.85
                    // m out from its middle.
                    Vector3 edge = middle + axes[o] * (Mathf.Sign(Vector3.Dot(axes[o], bow)) * (lengths[o] * 0.5f - OffTheEnd));
                    Add(PerchKind.Platform, mast.transform, _walk.InverseTransformPoint(OnTop(c, edge, up)), BowLocal, "the platform on the " + mast.name);
                }
            }
        }

        // The part of the model that a walk-copy part is a copy of, by its name; else what carries it.
        private Transform InModel(string name, Transform carrier)
        {
            // Inactive parts are searched too. Of two parts with one name, the first found wins.
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return carrier;
        }

        // How long a collider is along each of its own three axes, by rays at it from outside, and its middle.
        private static bool Measure(Collider c, Vector3[] axes, float[] lengths, out Vector3 middle)
        {
            Vector3 centre = c.bounds.center;
            // Twice the box's half-diagonal plus 1 m, so each ray starts outside the collider.
            float far = c.bounds.extents.magnitude * 2f + 1f;
            middle = centre;
            for (int k = 0; k < 3; k++)
            {
                Vector3 d = k == 0 ? c.transform.right : k == 1 ? c.transform.up : c.transform.forward;
                // Both faces must be hit on every axis, or the collider is not measured.
                if (!c.Raycast(new Ray(centre + d * far, -d), out RaycastHit plus, far * 2f)
                    || !c.Raycast(new Ray(centre - d * far, d), out RaycastHit minus, far * 2f)) return false;
                axes[k] = d;
                lengths[k] = Vector3.Dot(plus.point - minus.point, d);
                // The middle is moved along each axis to midway between the two hits, so it is the
                // shape's middle, not its box's.
                middle += d * Vector3.Dot((plus.point + minus.point) * 0.5f - centre, d);
            }
            return true;
        }

        // The collider's top surface over a point.
        private static Vector3 OnTop(Collider c, Vector3 at, Vector3 up)
        {
            // A ray from 3 m over the point down 6 m. A miss leaves the point itself.
            return c.Raycast(new Ray(at + up * 3f, -up), out RaycastHit hit, 6f) ? hit.point : at;
        }

        // A perch from a hull point and heading, in the space of what it moves with.
        private void Add(PerchKind kind, Transform parent, Vector3 hull, Vector3 fwd, string name)
        {
            // The hull point is taken through the model into the parent's space, so the perch
            // moves with its mast or yard.
            All.Add(new BirdPerch
            {
                Kind = kind,
                Parent = parent,
                Local = parent.InverseTransformPoint(_model.TransformPoint(hull)),
                Fwd = parent.InverseTransformDirection(_model.TransformDirection(fwd)),
                Up = parent.InverseTransformDirection(_model.TransformDirection(UpLocal)),
                Name = name
            });
        }

        private float H(Vector3 world)
        {
            return Vector3.Dot(_walk.InverseTransformPoint(world), UpLocal);
        }

        // A hull point: so far along, so far across and at a height.
        private Vector3 At(float along, float across, float height)
        {
            return BowLocal * along + _across * across + UpLocal * height;
        }

        // The height of the highest floor of the hull there (of the rigging too, when asked), or NaN where there is none.
        private float Top(float along, float across, bool rigging = false)
        {
            DeckMap.Floors(_walk, UpLocal, rigging ? _mine : _hull, BowLocal * along + _across * across, _lo, _hi, _found, false);
            return _found.Count > 0 ? Vector3.Dot(_found[0], UpLocal) : float.NaN;
        }

        // The highest floor of the hull within a step round a point of a walk, read twice, so that no rail is
        // thin enough to slip between two of RailWalk's steps.
        private float Band(float along, float across, float dAlong, float dAcross)
        {
            float q = RailWalk.Step * 0.25f;
            float h1 = Top(along - dAlong * q, across - dAcross * q), h2 = Top(along + dAlong * q, across + dAcross * q);
            // NaN only when both reads are.
            return float.IsNaN(h1) ? h2 : float.IsNaN(h2) ? h1 : Mathf.Max(h1, h2);
        }

        // Level floor all round a spot, with nothing over it.
        private bool Level(float along, float across, float h)
        {
            // All four neighbours must be met and lie within 5 cm of h. They are read with the
            // rigging counted, so something hanging over one fails the spot.
            float[] round = { Top(along + Flat, across, true), Top(along - Flat, across, true), Top(along, across + Flat, true), Top(along, across - Flat, true) };
            foreach (float r in round)
                if (float.IsNaN(r) || Mathf.Abs(r - h) > 0.05f) return false;
            return true;
        }

        // The hull is there, not only something narrow on the centreline.
        private bool Wide(float along)
        {
            return !float.IsNaN(Top(along, _centre - 0.25f)) && !float.IsNaN(Top(along, _centre + 0.25f));
        }

        // How many of the four level ways from a spot are shut by the hull within a short step.
        private int Walls(Vector3 local)
        {
            int walls = 0;
            // From 0.3 m up, a 0.8 m ray each way. Each way counts once however many colliders it
            // meets, so the answer runs 0 to 4.
            Vector3 from = _walk.TransformPoint(local + UpLocal * 0.3f);
            foreach (Vector3 way in new[] { BowLocal, -BowLocal, _across, -_across })
            {
                int n = Physics.RaycastNonAlloc(from, _walk.TransformDirection(way), _hits, 0.8f, -1, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    if (_mine(_hits[k].collider))
                    {
                        walls++;
                        break;
                    }
                }
            }
            return walls;
        }

        // The heights out from the centreline to one side where no rail was found, and whether anything
        // rises there off the floor first met: then it is a rail that does not look like one.
        private bool Profile(float along, float sign, out string heights)
        {
            StringBuilder sb = new StringBuilder();
            float floor = float.NaN;
            bool raised = false;
            for (float r = 0f; r <= _cutReach; r += 0.25f)
            {
                float h = Top(along, _centre + sign * r);
                // The first floor met sets the level; a later read 20 cm or more above it marks
                // the side raised. A read with no floor is printed as "-".
                if (float.IsNaN(floor)) floor = h;
                else if (h >= floor + 0.2f) raised = true;
                sb.Append(' ').Append(float.IsNaN(h) ? "-" : h.ToString("F2"));
            }
            heights = sb.ToString();
            return raised;
        }

        // Whether a deck spot is free of the items lying on this ship now, each by its centre and widest reach.
        internal bool DeckClear(Vector3 local)
        {
            foreach (ShipItem item in UnityEngine.Object.FindObjectsOfType<ShipItem>())
            {
                if (item == null || item.currentActualBoat == null || GalroLinPlugin.BoatOf(item.currentActualBoat) != _boat) continue;
                Renderer r = item.GetComponentInChildren<Renderer>();
                // An item counts within 1 m up or down and closer, level, than 0.5 m plus its
                // widest level half-extent. Example: half-extents 0.2 and 0.4 keep 0.9 m clear. An
                // item without a renderer counts as 0.1 m.
                Vector3 d = _model.InverseTransformPoint(r != null ? r.bounds.center : item.transform.position) - local;
                float rise = Vector3.Dot(d, UpLocal);
                float size = r != null ? Mathf.Max(r.bounds.extents.x, r.bounds.extents.z) : 0.1f;
                if (Mathf.Abs(rise) < 1f && (d - UpLocal * rise).magnitude < Clear + size) return false;
            }
            return true;
        }

        // A high perch: a mast top, a platform, a yard end or the bow.
        internal BirdPerch AHigh()
        {
            List<BirdPerch> high = new List<BirdPerch>();
            foreach (BirdPerch p in All)
                if (p.Ok && (p.Kind == PerchKind.Mast || p.Kind == PerchKind.Platform || p.Kind == PerchKind.Yard || p.Kind == PerchKind.Bow))
                    high.Add(p);
            // Chosen at random among the usable ones; null when there are none.
            return high.Count > 0 ? high[UnityEngine.Random.Range(0, high.Count)] : null;
        }

        // The nearest rail within your reach and sight, or else the nearest deck spot; not at your very feet.
        internal BirdPerch NearYou(Vector3 localFeet)
        {
            BirdPerch best = null;
            float bestScore = float.MaxValue;
            foreach (BirdPerch p in All)
            {
                if (!p.WithinReach || !p.Ok) continue;
                Vector3 d = p.Local - localFeet;
                float rise = Vector3.Dot(d, UpLocal);
                float flat = (d - UpLocal * rise).magnitude;
                // Level 0.7 to 3 m away, from 0.5 m below to 2.2 m above her feet, and seen from
                // 1.2 m up.
                if (flat < TooClose || flat > Reach || rise < -Below || rise > Above || !InSight(localFeet + UpLocal * Chest, p.Local)) continue;
                // A rail scores its level distance, 0.7 to 3; a deck spot scores that plus 3, so
                // 3.7 to 6. Any rail in range beats any deck spot.
                float score = flat + (p.Kind == PerchKind.Deck ? Reach : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            return best;
        }

        // Nothing of the hull between two hull points.
        private bool InSight(Vector3 from, Vector3 to)
        {
            Vector3 a = _walk.TransformPoint(from), d = _walk.TransformPoint(to) - a;
            // The ray stops 5 cm short, so the perch's own surface does not hide it. Only the hull
            // blocks; rigging does not.
            int n = Physics.RaycastNonAlloc(a, d, _hits, d.magnitude - 0.05f, -1, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
                if (_hull(_hits[k].collider)) return false;
            return true;
        }

        // One line for the log: how many of each kind.
        internal string Stats
        {
            get
            {
                // Counts are indexed by each kind's value, which holds while PerchKind's values
                // run 0, 1, 2 … without gaps.
                int[] count = new int[Enum.GetValues(typeof(PerchKind)).Length];
                foreach (BirdPerch p in All) count[(int)p.Kind]++;
                List<string> kinds = new List<string>();
                foreach (PerchKind k in Enum.GetValues(typeof(PerchKind))) kinds.Add(k + " " + count[(int)k]);
                return string.Join(", ", kinds.ToArray()) + "; half beam " + HalfBeam.ToString("F2") + " m";
            }
        }

        // Each perch where it is on the ship, and each raised side of a cut that was not read as a rail, with its
        // heights out from the centreline.
        internal string Report()
        {
            StringBuilder sb = new StringBuilder(Stats);
            foreach (BirdPerch p in All)
                sb.Append("; ").Append(p.Kind).Append(' ').Append(p.Name).Append(" at ").Append(_model.InverseTransformPoint(p.World).ToString("F1"));
            sb.Append(_notRails.Count == 0 ? "; every raised side reads as a rail"
                : "; raised sides not read as a rail (heights out from the centreline, m): " + string.Join(", ", _notRails.ToArray()));
            return sb.ToString();
        }

        // A direction that is nearly one of the frame's own axes, made exactly that axis.
        private static Vector3 Square(Vector3 v)
        {
            Vector3 a = Mathf.Abs(v.x) >= Mathf.Abs(v.y) && Mathf.Abs(v.x) >= Mathf.Abs(v.z) ? new Vector3(Mathf.Sign(v.x), 0f, 0f)
                : Mathf.Abs(v.y) >= Mathf.Abs(v.z) ? new Vector3(0f, Mathf.Sign(v.y), 0f) : new Vector3(0f, 0f, Mathf.Sign(v.z));
            // Snapped only when within about 30° of that axis (dot over 0.87). Example: (0.1,
            // 0.99, 0) becomes (0, 1, 0).
            return Vector3.Dot(a, v) > 0.87f ? a : v;
        }
    }
}
