/*
 * Maps where a pet can stand on the colliders under one transform and answers path and spot
 * queries over that map. The constructor lays a grid over the given bounds in the transform's
 * local space. Build, a coroutine, casts each column down for upward-facing floors, then
 * FindFlights sorts the spots into patches, finds stair flights, landings and hops, and floods the
 * spots into connected areas. Spots are held by index in parallel lists, with _cells mapping each
 * column to its spot indices. Once Ready is set, Route (an A* search over Next), Nearest, Shelter
 * and the other queries read those tables. ReadMoved compares collider poses with those noted when
 * Build began. UseArea must be called before Build for the map to watch an overlap box instead of
 * the transform's own child colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace GalroLin
{
    // A map of where the pet can stand on a walkable object: a grid of columns, each read top to
    // bottom for floors she fits on, with stair flights, landings and jumps linked in afterwards.
    internal class DeckMap
    {
        /// <summary>
        /// Side of one grid column in metres. It is also the step LandingSpot takes outward and the
        /// least rise a flight may have.
        /// </summary>
        private const float Cell = 0.2f;
        /// <summary>
        /// Largest height difference between a tread and a neighbouring tread or floor that still
        /// counts as one step of a flight. The low/high floods, flight grouping, links and Next all
        /// test against it.
        /// </summary>
        private const float StairClimb = 0.46f;
        /// <summary>
        /// A tread's lowest and highest reachable floors must be at least this far apart for the
        /// tread to belong to a flight.
        /// </summary>
        private const float MinFlight = 0.55f;
        // How much steeper than one in one a flight may be before it is a wall.
        private const float MaxSteep = 3.5f;
        // How many spots off a flight's treads it may take in as treads of its own.
        private const int TreadHops = 3;
        /// <summary>
        /// How far above a flight's foot, or below its head, a floor spot may sit for MakeLandings
        /// to cut its side link to the flight.
        /// </summary>
        private const float EndBand = 0.6f;
        // A level sheet of this many candidate treads is a floor, not a stair.
        private const int SheetSpots = 30;
        /// <summary>
        /// A flight wider than this, measured by FlightWidth across its foot-to-head direction, is
        /// turned down.
        /// </summary>
        private const float MaxFlightWidth = 4f;
        /// <summary>
        /// A hit must face up by more than this cosine (about 37 degrees from vertical) to be kept
        /// as a floor. Floors still counts surfaces above 0.6 as met.
        /// </summary>
        private const float FloorCos = 0.8f;
        /// <summary>
        /// Clearance height checked over a step edge in OverTheStep. It is also the largest height
        /// difference Route and InReach allow between a target point and its goal spot.
        /// </summary>
        private const float LastStep = 0.35f;
        // A candidate tread this close under a floor is the floor's underside.
        private const float UnderFloor = 0.6f;
        /// <summary>
        /// Heights closer than this count as level: for a tread's neighbour, and for a move that
        /// does not rise in the low/high floods.
        /// </summary>
        private const float Level = 0.04f;
        /// <summary>
        /// Most level moves in a row the low/high floods allow along treads. Any rise resets the
        /// count.
        /// </summary>
        private const int MaxLevel = 2;
        /// <summary>
        /// A group with more treads than this is turned down as a flight.
        /// </summary>
        private const int MaxFlightSpots = 240;
        // A patch with fewer spots than this is no floor at all.
        private const int MinFloor = 12;
        // A level with fewer spots than this is not somewhere she rests.
        private const int MinRest = 24;
        /// <summary>
        /// Height tolerance for neighbouring spots to share a level in LevelPatches and a sheet in
        /// DropSheets.
        /// </summary>
        private const float LevelStep = 0.06f;
        /// <summary>
        /// An area of at least this many spots counts as big. GapReport only reports on such areas,
        /// and Interior's first pass only takes spots in them.
        /// </summary>
        private const int BigArea = 40;
        /// <summary>
        /// All stored positions are in this transform's local space and are turned into world space
        /// only for physics queries.
        /// </summary>
        private readonly Transform _walk;
        /// <summary>
        /// Decides which colliders belong to the walkable object. Every raycast and overlap here
        /// ignores hits it rejects.
        /// </summary>
        private readonly Func<Collider, bool> _mine;
        /// <summary>
        /// Normalised local up. H measures height along it and Flat removes it.
        /// </summary>
        private readonly Vector3 _up;
        /// <summary>
        /// _along is the long axis with its up part removed, and _across completes the frame.
        /// _origin is the grid corner, snapped down to whole cells.
        /// </summary>
        private readonly Vector3 _along, _across, _origin;
        private readonly float _top, _bottom;     // the map's vertical range (local up)
        private readonly int _ni, _nj;            // grid dimensions
        private readonly List<int>[] _cells;      // per-column spot indices
        private readonly PetBody _pet;
        /// <summary>
        /// Area label per spot from the last flood in FindFlights. It is null until then, so each
        /// query that reads it checks for null and for indices past its end.
        /// </summary>
        private int[] _area;
        /// <summary>
        /// Spot positions in local space. _col and _stair are kept in step with this list, index
        /// for index, and every append adds to all three.
        /// </summary>
        private readonly List<Vector3> _pos = new List<Vector3>();
        private readonly List<int> _col = new List<int>();
        /// <summary>
        /// Spots closed by Shut until the stored Time.time. Open reads it, and Next, Nearest,
        /// Joined and the spot pickers skip closed spots.
        /// </summary>
        private readonly Dictionary<int, float> _shut = new Dictionary<int, float>();
        private readonly List<int> _patchSize = new List<int>(); // spot count per patch
        // Which spots are stair treads.
        private readonly List<bool> _stair = new List<bool>();
        // A flight's foot and head and the floor spots they land on, both ways.
        private readonly Dictionary<int, List<int>> _landing = new Dictionary<int, List<int>>();
        // Links between a tread and a floor spot beside it.
        private readonly HashSet<long> _links = new HashSet<long>();
        // Floors too tight for her body, kept while flights are looked for.
        private readonly List<Vector3> _tightPos = new List<Vector3>();
        private readonly List<int> _tightCol = new List<int>();
        // Spots she can hop between when neither is a stair.
        private readonly HashSet<long> _hops = new HashSet<long>();
        /// <summary>
        /// Patch number per original spot from the first flood in FindFlights; it indexes
        /// _patchSize. Tread spots added later have no entry, so loops over it cover original spots
        /// only.
        /// </summary>
        private int[] _patchOf = new int[0];
        /// <summary>
        /// Stats and Reading are filled at the end of Build. Stats adds the work time and frame
        /// count to Reading.
        /// </summary>
        internal string Stats = "";
        internal string Reading = "";
        // Patches that a hop leads up onto.
        private readonly HashSet<int> _raised = new HashSet<int>();
        // The size of the level each spot belongs to.
        private int[] _levelSize = new int[0];
        /// <summary>
        /// Filled by FindFlights at its end and appended to Reading. If the flight search throws,
        /// it holds the failure message instead.
        /// </summary>
        private string _stairReport = "";
        // Every counted collider's pose the last time the map was read.
        private readonly Dictionary<Collider, Pose> _poses = new Dictionary<Collider, Pose>();
        /// <summary>
        /// Set when Build finishes. LineOpen answers false until then.
        /// </summary>
        internal bool Ready;
        internal float BuiltAt;
        /// <summary>
        /// Area labels from FloodAreas. They are taken while tight floors are still listed and are
        /// read only by GapReport.
        /// </summary>
        private int[] _flood;            // walkable area by spot index
        /// <summary>
        /// Half size of the watched box. Its x stays zero unless UseArea is called, and NotePoses
        /// then reads the transform's own child colliders instead.
        /// </summary>
        private Vector3 _areaHalf;
        /// <summary>
        /// Null unless a watched box is used; ReadMoved then iterates this list in place of the
        /// child colliders.
        /// </summary>
        private List<Collider> _areaCols;           // what was in reach, to be watched
        private float _rescanAt;                    // and asked about once in a while afterwards
        internal int Spots { get { return _pos.Count; } }

        /// <summary>
        /// Shared scratch buffers for physics queries. Being static, every map uses the same ones,
        /// so each result is read before the next query. The NonAlloc calls keep at most 256 hits
        /// or 128 overlaps and drop the rest.
        /// </summary>
        private static readonly List<Collider> _colBuf = new List<Collider>(512);
        private static readonly RaycastHit[] _hits = new RaycastHit[256];
        private static readonly Collider[] _over = new Collider[128];

        /// <summary>
        /// Projects the eight corners of the box min..max onto along, across and up to get the
        /// grid's extent. It snaps the start down to whole cells and caps the grid at 600 by 400
        /// columns. For example, along values from 0.13 to 2.47 give minA = 0.0 and ceil(2.47 /
        /// 0.2) = 13 columns. The vertical range is the box padded by half a metre each way, then
        /// clipped to lo..hi. If the clip leaves nothing, the padded box is used on its own. A null
        /// pet becomes PetBody.Dog.
        /// </summary>
        internal DeckMap(Transform walk, Vector3 up, Vector3 longAxis, Vector3 min, Vector3 max, float lo, float hi, Func<Collider, bool> mine, PetBody pet = null)
        {
            _walk = walk;
            _up = up.normalized;
            _mine = mine;
            _pet = pet ?? PetBody.Dog;
            _along = (longAxis - _up * Vector3.Dot(longAxis, _up)).normalized;
            _across = Vector3.Cross(_up, _along).normalized;
            float minA = float.MaxValue, maxA = float.MinValue;
            float minB = float.MaxValue, maxB = float.MinValue;
            float minH = float.MaxValue, maxH = float.MinValue;
            // Bits 0, 1 and 2 of k pick min or max for x, y and z, so k from 0 to 7 visits every
            // corner.
            for (int k = 0; k < 8; k++)
            {
                Vector3 corner = new Vector3((k & 1) == 0 ? min.x : max.x, (k & 2) == 0 ? min.y : max.y, (k & 4) == 0 ? min.z : max.z);
                float ca = Vector3.Dot(corner, _along);
                float cb = Vector3.Dot(corner, _across);
                float ch = Vector3.Dot(corner, _up);
                minA = Mathf.Min(minA, ca);
                maxA = Mathf.Max(maxA, ca);
                minB = Mathf.Min(minB, cb);
                maxB = Mathf.Max(maxB, cb);
                minH = Mathf.Min(minH, ch);
                maxH = Mathf.Max(maxH, ch);
            }
            minA = Mathf.Floor(minA / Cell) * Cell;
            minB = Mathf.Floor(minB / Cell) * Cell;
            _origin = _along * minA + _across * minB;
            // At least one column each way, so a flat or empty box still gives a usable grid.
            _ni = Mathf.Clamp(Mathf.CeilToInt((maxA - minA) / Cell), 1, 600);
            _nj = Mathf.Clamp(Mathf.CeilToInt((maxB - minB) / Cell), 1, 400);
            _top = Mathf.Min(maxH + 0.5f, hi);
            _bottom = Mathf.Max(minH - 0.5f, lo);
            // lo..hi may miss the box entirely; the box's own padded range is used then, so
            // columns always have a range to cast over.
            if (_top <= _bottom)
            {
                _top = maxH + 0.5f;
                _bottom = minH - 0.5f;
            }
            _cells = new List<int>[_ni * _nj];
        }

        /// <summary>
        /// Centre of column (i, j) on the grid plane, with no height part. Build casts down from
        /// above this point.
        /// </summary>
        private Vector3 ColumnFlat(int i, int j)
        {
            return _origin + _along * ((i + 0.5f) * Cell) + _across * ((j + 0.5f) * Cell);
        }

        /// <summary>
        /// Floors the along and across offsets into column indices. The indices are written even
        /// when out of range, and the return value says whether they lie on the grid.
        /// </summary>
        private bool ColumnOf(Vector3 local, out int i, out int j)
        {
            Vector3 d = local - _origin;
            i = Mathf.FloorToInt(Vector3.Dot(d, _along) / Cell);
            j = Mathf.FloorToInt(Vector3.Dot(d, _across) / Cell);
            return i >= 0 && j >= 0 && i < _ni && j < _nj;
        }

        private float H(Vector3 v)
        {
            return Vector3.Dot(v, _up);
        }

        /// <summary>
        /// Notes collider poses, then reads every column with Floors. Fitting spots go into _pos,
        /// _col, _stair and _cells, and tight floors into the tight lists. Build yields whenever
        /// the current slice passes msPerFrame. It then steps FindFlights one frame per yield. sw
        /// is paused across each yield, so Stats reports only working time.
        /// </summary>
        internal IEnumerator Build(float msPerFrame)
        {
            NotePoses();
            Stopwatch sw = Stopwatch.StartNew();
            Stopwatch slice = Stopwatch.StartNew();
            int floors = 0;
            int frames = 1;
            List<Vector3> found = new List<Vector3>(4);
            List<Vector3> tight = new List<Vector3>(4);
            for (int i = 0; i < _ni; i++)
            {
                for (int j = 0; j < _nj; j++)
                {
                    // Ends without setting Ready if the walk transform has been destroyed since
                    // the last frame.
                    if (_walk == null) yield break;
                    int c = i * _nj + j;
                    // Floors refills found and tight for this column. The returned count covers
                    // every upward surface met, whether she fits or not.
                    floors += Floors(_walk, _up, _mine, ColumnFlat(i, j), _bottom, _top, found, true, tight, _pet);
                    foreach (Vector3 p in found)
                    {
                        if (_cells[c] == null) _cells[c] = new List<int>(2);
                        _cells[c].Add(_pos.Count);
                        _pos.Add(p);
                        _col.Add(c);
                        // Every spot starts as floor. FindFlights flags the treads later.
                        _stair.Add(false);
                    }
                    foreach (Vector3 p in tight)
                    {
                        _tightPos.Add(p);
                        _tightCol.Add(c);
                    }
                    // Checked once per column, so a slice can run over msPerFrame by up to one
                    // column's raycasts.
                    if (slice.Elapsed.TotalMilliseconds >= msPerFrame)
                    {
                        sw.Stop();
                        yield return null;
                        sw.Start();
                        slice.Reset();
                        slice.Start();
                        frames++;
                    }
                }
            }
            // Counted before FindFlights appends tight floors as treads, so the readout shows only
            // the spots found by the column casts.
            int spots = _pos.Count;
            IEnumerator flights = FindFlights();
            while (true)
            {
                bool more = false;
                // MoveNext is wrapped so a throw inside the flight search ends that search with a
                // message while Build still finishes and sets Ready. The yield stays outside the
                // try, since C# allows no yield inside a try that has a catch.
                try
                {
                    more = _walk != null && flights.MoveNext();
                }
                catch (Exception e)
                {
                    _stairReport = "; looking for stairs failed: " + e.Message;
                }
                if (!more) break;
                sw.Stop();
                yield return null;
                sw.Start();
                frames++;
            }
            Ready = true;
            BuiltAt = Time.time;
            // Counts columns holding more than one spot, for the readout.
            int stacked = 0;
            foreach (List<int> cell in _cells)
                if (cell != null && cell.Count > 1) stacked++;
            Reading = _ni + " x " + _nj + " columns of " + Cell + " m, heights " + _bottom.ToString("F1") + " to " + _top.ToString("F1")
                + " m, " + floors + " floor(s) met, " + spots + " spot(s) where she fits, " + stacked + " column(s) with two decks or more" + _stairReport;
            Stats = Reading + "; " + sw.Elapsed.TotalMilliseconds.ToString("F0") + " ms of work over " + frames + " frames";
        }

        /// <summary>
        /// Works on spots and tight floors together, numbering tight floor k as nSpots + k, in
        /// stages split by yields. It floods spots into patches, marks tread candidates off the
        /// floors, and spreads each candidate's lowest and highest reachable floor. It then groups
        /// treads into flights with clear ways on at both ends, and records hops. Last come level
        /// sizes, treads taken in, landings, area floods and the readout text.
        /// </summary>
        private IEnumerator FindFlights()
        {
            int nSpots = _pos.Count;
            int total = nSpots + _tightPos.Count;
            int work = 0;
            // Heights and columns for all entries, tight ones included, so later stages need not
            // ask which list an index falls in.
            float[] hs = new float[total];
            int[] cols = new int[total];
            List<int>[] byCol = new List<int>[_cells.Length];
            for (int s = 0; s < total; s++)
            {
                hs[s] = H(s < nSpots ? _pos[s] : _tightPos[s - nSpots]);
                cols[s] = s < nSpots ? _col[s] : _tightCol[s - nSpots];
                if (byCol[cols[s]] == null) byCol[cols[s]] = new List<int>(3);
                byCol[cols[s]].Add(s);
            }
            List<int> round = new List<int>(32);
            // Every spot and tight floor in the eight columns round a column.
            Action<int> gather = column =>
            {
                round.Clear();
                int ci = column / _nj;
                int cj = column % _nj;
                for (int di = -1; di <= 1; di++)
                {
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int ni = ci + di;
                        int nj = cj + dj;
                        if ((di != 0 || dj != 0) && ni >= 0 && nj >= 0 && ni < _ni && nj < _nj)
                        {
                            List<int> there = byCol[ni * _nj + nj];
                            if (there != null) round.AddRange(there);
                        }
                    }
                }
            };
            // floor holds only for original spots in patches of MinFloor or more; tight floors are
            // never floors.
            bool[] floor = new bool[total];
            bool[] seen = new bool[nSpots];
            Stack<int> st = new Stack<int>();
            List<int> patch = new List<int>();
            // The patch flood joins original spots only, linking neighbours within the pet's
            // Climb. A patch's number is its index in _patchSize.
            _patchOf = new int[nSpots];

            // Patches of spots she can walk between; the big ones are floors.
            for (int s0 = 0; s0 < nSpots; s0++)
            {
                if (seen[s0]) continue;
                patch.Clear();
                st.Push(s0);
                seen[s0] = true;
                while (st.Count > 0)
                {
                    // Yields once every 4096 pops, so large maps spread this flood over several
                    // frames.
                    if ((++work & 4095) == 0) yield return null;
                    int s = st.Pop();
                    patch.Add(s);
                    _patchOf[s] = _patchSize.Count;
                    gather(cols[s]);
                    foreach (int t in round)
                    {
                        if (t < nSpots && !seen[t] && Mathf.Abs(hs[t] - hs[s]) <= _pet.Climb)
                        {
                            seen[t] = true;
                            st.Push(t);
                        }
                    }
                }
                _patchSize.Add(patch.Count);
                if (patch.Count >= MinFloor)
                    foreach (int s in patch) floor[s] = true;
            }
            yield return null;

            // Anything off a floor and not just under one may be a tread.
            bool[] node = new bool[total];
            // An entry that is not a floor is dropped if its own column has a floor 0.02 to
            // UnderFloor above it, as that entry is the floor's underside. Tight floors go through
            // the same test.
            for (int s = 0; s < total; s++)
            {
                if ((s & 4095) == 4095) yield return null;
                if (floor[s]) continue;
                bool under = false;
                foreach (int t in byCol[cols[s]])
                {
                    if (floor[t] && hs[t] - hs[s] > 0.02f && hs[t] - hs[s] <= UnderFloor)
                    {
                        under = true;
                        break;
                    }
                }
                node[s] = !under;
            }
            // A tread needs a tread or a floor beside it at its own height.
            bool[] kept = new bool[total];
            // Keeps a candidate only if a neighbouring candidate or floor lies within Level of its
            // height. The test reads the candidate marks from before this pass.
            for (int s = 0; s < total; s++)
            {
                if ((s & 4095) == 4095) yield return null;
                if (!node[s]) continue;
                gather(cols[s]);
                foreach (int t in round)
                {
                    if ((node[t] || floor[t]) && Mathf.Abs(hs[t] - hs[s]) < Level)
                    {
                        kept[s] = true;
                        break;
                    }
                }
            }
            node = kept;
            yield return null;

            // The lowest floor each tread climbs from and the highest it climbs to.
            float[] low = new float[total];
            float[] high = new float[total];
            Queue<int> queue = new Queue<int>();
            int[] steps = new int[total];
            // Seeds each candidate from its neighbouring floors. low takes the lowest floor that
            // is up to StairClimb below it or up to Level above. high takes the highest floor up
            // to StairClimb above or Level below. float.MaxValue and float.MinValue mean none was
            // found.
            for (int s = 0; s < total; s++)
            {
                low[s] = float.MaxValue;
                high[s] = float.MinValue;
                if ((s & 4095) == 4095) yield return null;
                if (!node[s]) continue;
                gather(cols[s]);
                foreach (int t in round)
                {
                    if (!floor[t]) continue;
                    float dh = hs[s] - hs[t];
                    if (dh >= -Level && dh <= StairClimb) low[s] = Mathf.Min(low[s], hs[t]);
                    if (-dh >= -Level && -dh <= StairClimb) high[s] = Mathf.Max(high[s], hs[t]);
                }
            }
            // Breadth-first spread of low upward. A tread passes its low to a neighbouring tread
            // that is up to StairClimb higher and less than Level lower. flat counts level moves
            // in a row: a rise resets it, and more than MaxLevel level moves stop the spread. A
            // neighbour takes the value only if it is strictly lower, or equal with fewer level
            // moves. Example: a tread with low 0.0 reaches a neighbour 0.18 m higher, which takes
            // low 0.0 with flat 0.
            for (int s = 0; s < total; s++)
                if (low[s] < float.MaxValue) queue.Enqueue(s);
            while (queue.Count > 0)
            {
                if ((++work & 4095) == 0) yield return null;
                int s = queue.Dequeue();
                gather(cols[s]);
                foreach (int t in round)
                {
                    if (!node[t]) continue;
                    float dh = hs[t] - hs[s];
                    if (dh > StairClimb || dh <= -Level) continue;
                    int flat = dh < Level ? steps[s] + 1 : 0;
                    if (flat <= MaxLevel && low[s] <= low[t] + 0.001f && (low[s] < low[t] - 0.001f || flat < steps[t]))
                    {
                        low[t] = low[s];
                        steps[t] = flat;
                        queue.Enqueue(t);
                    }
                }
            }
            yield return null;

            // Clears the level-move counts and spreads high downward the same way. dh now runs
            // from t up to s, so the value passes to treads up to StairClimb lower.
            Array.Clear(steps, 0, total);
            for (int s = 0; s < total; s++)
                if (high[s] > float.MinValue) queue.Enqueue(s);
            while (queue.Count > 0)
            {
                if ((++work & 4095) == 0) yield return null;
                int s = queue.Dequeue();
                gather(cols[s]);
                foreach (int t in round)
                {
                    if (!node[t]) continue;
                    float dh = hs[s] - hs[t];
                    if (dh > StairClimb || dh <= -Level) continue;
                    int flat = dh < Level ? steps[s] + 1 : 0;
                    if (flat <= MaxLevel && high[s] >= high[t] - 0.001f && (high[s] > high[t] + 0.001f || flat < steps[t]))
                    {
                        high[t] = high[s];
                        steps[t] = flat;
                        queue.Enqueue(t);
                    }
                }
            }
            yield return null;

            // Group the treads into flights and keep the ones that are stairs.
            Func<int, bool> isStep = s => node[s] && low[s] != float.MaxValue && high[s] != float.MinValue && high[s] - low[s] >= MinFlight;
            bool[] taken = new bool[total];
            List<string> flights = new List<string>();
            Dictionary<int, int> moved = new Dictionary<int, int>();
            List<int> group = new List<int>();
            int turned = 0;
            int stuck = 0;
            List<string> refused = new List<string>();
            List<Vector3> refusedAt = new List<Vector3>();
            // isStep holds for a candidate whose low and high floors are at least MinFlight apart.
            // For example, low 0.0 and high 0.6 qualify, while high 0.5 does not. Qualifying
            // treads within StairClimb of each other in neighbouring columns are flooded into one
            // group, and taken keeps each tread in a single group.
            for (int s0 = 0; s0 < total; s0++)
            {
                if ((s0 & 4095) == 4095) yield return null;
                if (taken[s0] || !isStep(s0)) continue;
                group.Clear();
                st.Push(s0);
                taken[s0] = true;
                float lo = float.MaxValue;
                float hi = float.MinValue;
                while (st.Count > 0)
                {
                    int s = st.Pop();
                    group.Add(s);
                    lo = Mathf.Min(lo, hs[s]);
                    hi = Mathf.Max(hi, hs[s]);
                    gather(cols[s]);
                    foreach (int t in round)
                    {
                        if (!taken[t] && isStep(t) && Mathf.Abs(hs[t] - hs[s]) <= StairClimb)
                        {
                            taken[t] = true;
                            st.Push(t);
                        }
                    }
                }
                // Removes level sheets of SheetSpots or more, so a large flat area that passed as
                // treads cannot form a flight. A group emptied this way counts as turned down.
                DropSheets(group, hs, cols);
                if (group.Count == 0)
                {
                    turned++;
                    continue;
                }
                // Heights are recomputed because DropSheets may have removed the highest or lowest
                // treads.
                lo = float.MaxValue;
                hi = float.MinValue;
                foreach (int s in group)
                {
                    lo = Mathf.Min(lo, hs[s]);
                    hi = Mathf.Max(hi, hs[s]);
                }
                // Foot and head are the mean flat positions of treads within 0.1 m of the lowest
                // and highest heights. run is the horizontal distance between them.
                Vector3 footSum = Vector3.zero;
                Vector3 headSum = Vector3.zero;
                int nFoot = 0;
                int nHead = 0;
                foreach (int s in group)
                {
                    Vector3 p = s < nSpots ? _pos[s] : _tightPos[s - nSpots];
                    if (hs[s] <= lo + 0.1f)
                    {
                        footSum += Flat(p);
                        nFoot++;
                    }
                    if (hs[s] >= hi - 0.1f)
                    {
                        headSum += Flat(p);
                        nHead++;
                    }
                }
                float rise = hi - lo;
                float run = nFoot <= 0 || nHead <= 0 ? 0f : (footSum / nFoot - headSum / nHead).magnitude;
                Vector3 foot = footSum / Mathf.Max(1, nFoot);
                float width = FlightWidth(group, nSpots, foot, headSum / Mathf.Max(1, nHead));
                string what = "heights " + lo.ToString("F2") + " to " + hi.ToString("F2") + " m, " + group.Count + " spot(s), rise "
                    + rise.ToString("F2") + " over run " + run.ToString("F2") + ", foot at " + foot.ToString("F1");
                // Turns a group down if it rises less than one cell, rises more than MaxSteep
                // times its run, has more than MaxFlightSpots treads, or is wider than
                // MaxFlightWidth. For example, a rise of 1.0 over a run of 0.25 is refused, since
                // 0.25 × 3.5 = 0.875. This path records a reason only while fewer than 20 are
                // kept. The feet of refused groups that rise MinFlight or more are kept for the
                // profiles.
                if (rise < Cell || run * MaxSteep < rise || group.Count > MaxFlightSpots || width > MaxFlightWidth)
                {
                    turned++;
                    if (rise >= Cell && refused.Count < 20)
                        refused.Add(what + ": " + (group.Count > MaxFlightSpots ? "too many spots" : width > MaxFlightWidth ? "too wide, " + width.ToString("F1") + " m" : "too steep"));
                    if (rise >= MinFlight) refusedAt.Add(foot);
                    continue;
                }
                // Collects every clear way from a tread to a floor within StairClimb. A way to a
                // floor below the flight's mid height counts as reaching the foot, and any other
                // as reaching the head. A group that lacks either end is refused as stuck.
                List<KeyValuePair<int, int>> ways = new List<KeyValuePair<int, int>>();
                bool atFoot = false;
                bool atHead = false;
                float mid = (lo + hi) * 0.5f;
                foreach (int s in group)
                {
                    gather(cols[s]);
                    foreach (int t in round)
                    {
                        if (floor[t] && Mathf.Abs(hs[t] - hs[s]) <= StairClimb && WayClear(s < nSpots ? _pos[s] : _tightPos[s - nSpots], _pos[t]))
                        {
                            ways.Add(new KeyValuePair<int, int>(s, t));
                            if (hs[t] < mid) atFoot = true;
                            else atHead = true;
                        }
                    }
                }
                if (!atFoot || !atHead)
                {
                    stuck++;
                    refused.Add(what + ": no clear way on at " + (!atFoot && !atHead ? "either end" : !atFoot ? "its foot" : "its head"));
                    if (rise >= MinFlight) refusedAt.Add(foot);
                    continue;
                }
                // Marks accepted treads. Spots are flagged in place, while tight floors are
                // appended as new tread spots. moved maps each entry's old number to its spot
                // index, so links are stored by spot index.
                foreach (int s in group)
                {
                    if (moved.ContainsKey(s)) continue;
                    if (s < nSpots)
                    {
                        _stair[s] = true;
                        moved[s] = s;
                    }
                    else
                    {
                        int index = _pos.Count;
                        int c = _tightCol[s - nSpots];
                        _pos.Add(_tightPos[s - nSpots]);
                        _col.Add(c);
                        _stair.Add(true);
                        if (_cells[c] == null) _cells[c] = new List<int>(2);
                        _cells[c].Add(index);
                        moved[s] = index;
                    }
                }
                foreach (KeyValuePair<int, int> way in ways)
                    _links.Add(Key(moved[way.Key], way.Value));
                flights.Add(what);
                // Yields after each accepted flight, since each one may have cast many rays in
                // WayClear.
                yield return null;
            }
            yield return null;

            // Hops up and down between floors that are not stairs.
            if (_pet.Hop > _pet.Climb)
            {
                // This block only runs when the pet can hop higher than it climbs. A hop joins two
                // non-tread spots in neighbouring columns whose heights differ by more than Climb
                // and at most Hop, with a clear jump path. The patch of the higher spot is noted
                // as raised. The test t > s records each pair once.
                for (int s = 0; s < nSpots; s++)
                {
                    if (_stair[s]) continue;
                    gather(cols[s]);
                    foreach (int t in round)
                    {
                        if (t < nSpots && t > s && !_stair[t])
                        {
                            float dh = Mathf.Abs(hs[t] - hs[s]);
                            if (dh > _pet.Climb && dh <= _pet.Hop && JumpClear(_pos[s], _pos[t]))
                            {
                                _hops.Add(Key(s, t));
                                _raised.Add(_patchOf[hs[t] > hs[s] ? t : s]);
                            }
                        }
                    }
                    if ((s & 511) == 511) yield return null;
                }
                yield return null;
            }

            // These three steps must run in this order. LevelPatches sizes the levels that Rests
            // reads. TakeInTreads uses Rests to absorb small levels. MakeLandings then works on
            // the complete set of treads.
            IEnumerator levels = LevelPatches();
            while (levels.MoveNext()) yield return null;
            int intoFlights = TakeInTreads();
            string ends = MakeLandings();
            yield return null;

            // Areas are flooded while tight floors are still listed, so GapReport and the
            // refused-stair profiles can show those floors as T.
            IEnumerator flood = FloodAreas();
            while (flood.MoveNext()) yield return null;
            string gaps = GapReport(_flood);
            // Adds height profiles through at most three refused flights whose foot lies on the
            // grid.
            for (int k = 0; k < refusedAt.Count && k < 3; k++)
            {
                int colI, colJ;
                if (ColumnOf(refusedAt[k], out colI, out colJ))
                {
                    StringBuilder sb = new StringBuilder("; refused stair at " + refusedAt[k].ToString("F1") + ", along her:");
                    Profile(sb, colI, colJ, 1, 0);
                    sb.Append("; across her:");
                    Profile(sb, colI, colJ, 0, 1);
                    gaps += sb.ToString();
                }
            }
            yield return null;

            // Tight floors are needed only for the search and the readout. Accepted ones now live
            // in _pos.
            _tightPos.Clear();
            _tightCol.Clear();
            yield return null;

            // The walkable areas, by the links she can actually take.
            int[] area = new int[_pos.Count];
            List<string> biggest = new List<string>();
            List<KeyValuePair<int, string>> areas = new List<KeyValuePair<int, string>>();
            // Final flood of every spot, including treads added above, over the moves Next allows.
            // Each area is labelled with its first spot's index plus one, so 0 means unvisited.
            // Route, InReach, Nook, Interior and MainDeck compare these labels.
            for (int s0 = 0; s0 < _pos.Count; s0++)
            {
                if (area[s0] != 0) continue;
                area[s0] = s0 + 1;
                st.Push(s0);
                int count = 0;
                float lowest = float.MaxValue;
                float highest = float.MinValue;
                while (st.Count > 0)
                {
                    if ((++work & 4095) == 0) yield return null;
                    int s = st.Pop();
                    count++;
                    float h = H(_pos[s]);
                    lowest = Mathf.Min(lowest, h);
                    highest = Mathf.Max(highest, h);
                    foreach (int t in Next(s))
                    {
                        if (area[t] == 0)
                        {
                            area[t] = s0 + 1;
                            st.Push(t);
                        }
                    }
                }
                areas.Add(new KeyValuePair<int, string>(count, count + " spots at " + lowest.ToString("F2") + " to " + highest.ToString("F2") + " m"));
            }
            _area = area;
            // Sorts largest first, so the readout lists the five biggest areas.
            areas.Sort((x, y) => y.Key.CompareTo(x.Key));
            for (int k = 0; k < areas.Count && k < 5; k++)
                biggest.Add(areas[k].Value);
            _stairReport = "; " + flights.Count + " flight(s) of stairs"
                + (flights.Count > 0 ? " (" + string.Join("; ", flights.ToArray()) + ")" : "")
                + (turned + stuck > 0 ? ", turned down: " + turned + " too steep or level, " + stuck + " with no way on at one end (" + string.Join("; ", refused.ToArray()) + ")" : "")
                + "; walkable areas, biggest first: " + string.Join(", ", biggest.ToArray())
                + (areas.Count > 5 ? " and " + (areas.Count - 5) + " smaller" : "")
                + (intoFlights > 0 ? "; " + intoFlights + " tread spot(s) she fits on taken into flights" : "")
                + ends + gaps;
        }

        /// <summary>
        /// Floods non-tread spots into levels, joining spots in the same or neighbouring columns
        /// whose heights differ by at most LevelStep. It stores each spot's level size for Rests.
        /// Treads keep size 0.
        /// </summary>
        private IEnumerator LevelPatches()
        {
            int work = 0;
            int[] size = new int[_pos.Count];
            bool[] seen = new bool[_pos.Count];
            Stack<int> st = new Stack<int>();
            List<int> patch = new List<int>();
            for (int s0 = 0; s0 < _pos.Count; s0++)
            {
                if (seen[s0] || _stair[s0]) continue;
                patch.Clear();
                seen[s0] = true;
                st.Push(s0);
                while (st.Count > 0)
                {
                    if ((++work & 4095) == 0) yield return null;
                    int s = st.Pop();
                    patch.Add(s);
                    int i = _col[s] / _nj;
                    int j = _col[s] % _nj;
                    float h = H(_pos[s]);
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int ni = i + di;
                            int nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                            List<int> cell = _cells[ni * _nj + nj];
                            if (cell == null) continue;
                            foreach (int t in cell)
                            {
                                if (!seen[t] && !_stair[t] && Mathf.Abs(H(_pos[t]) - h) <= LevelStep)
                                {
                                    seen[t] = true;
                                    st.Push(t);
                                }
                            }
                        }
                    }
                }
                foreach (int s in patch) size[s] = patch.Count;
            }
            _levelSize = size;
        }

        // Spots off a flight that are too small a level to rest on become treads of it.
        private int TakeInTreads()
        {
            // Spreads breadth first from every tread. It takes in non-tread spots that do not
            // rest, lie within StairClimb of the tread's height and have a clear way to it. depth
            // stops the spread TreadHops moves out from the original treads. Returns how many
            // spots were taken in.
            int[] depth = new int[_pos.Count];
            Queue<int> queue = new Queue<int>();
            List<int> added = new List<int>();
            for (int s = 0; s < _pos.Count; s++)
                if (_stair[s]) queue.Enqueue(s);
            while (queue.Count > 0)
            {
                int s = queue.Dequeue();
                if (depth[s] >= TreadHops) continue;
                int i = _col[s] / _nj;
                int j = _col[s] % _nj;
                float h = H(_pos[s]);
                for (int di = -1; di <= 1; di++)
                {
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int ni = i + di;
                        int nj = j + dj;
                        if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                        List<int> cell = _cells[ni * _nj + nj];
                        if (cell == null) continue;
                        foreach (int t in cell)
                        {
                            if (!_stair[t] && !Rests(t) && Mathf.Abs(H(_pos[t]) - h) <= StairClimb && WayClear(_pos[s], _pos[t]))
                            {
                                _stair[t] = true;
                                depth[t] = depth[s] + 1;
                                added.Add(t);
                                queue.Enqueue(t);
                            }
                        }
                    }
                }
            }
            // Links each spot taken in to every non-tread neighbour it can reach within
            // StairClimb. Without these links, Next would give her no way from the new treads back
            // onto the floor.
            foreach (int s in added)
            {
                int i = _col[s] / _nj;
                int j = _col[s] % _nj;
                float h = H(_pos[s]);
                for (int di = -1; di <= 1; di++)
                {
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int ni = i + di;
                        int nj = j + dj;
                        if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                        List<int> cell = _cells[ni * _nj + nj];
                        if (cell == null) continue;
                        foreach (int t in cell)
                        {
                            if (!_stair[t] && Mathf.Abs(H(_pos[t]) - h) <= StairClimb && WayClear(_pos[s], _pos[t]))
                                _links.Add(Key(s, t));
                        }
                    }
                }
            }
            return added.Count;
        }

        // Gives each flight one way on at its head and one at its foot, in place of its side links there.
        private string MakeLandings()
        {
            // Floods treads into flights again, joining neighbours within StairClimb, and skips
            // flights with fewer than three treads or a rise under one cell. Each flight is then
            // given at most one landing at its head and one at its foot.
            int n = _pos.Count;
            bool[] seen = new bool[n];
            Stack<int> st = new Stack<int>();
            List<int> comp = new List<int>();
            List<string> ends = new List<string>();
            for (int s0 = 0; s0 < n; s0++)
            {
                if (!_stair[s0] || seen[s0]) continue;
                comp.Clear();
                seen[s0] = true;
                st.Push(s0);
                float lo = float.MaxValue;
                float hi = float.MinValue;
                while (st.Count > 0)
                {
                    int s = st.Pop();
                    comp.Add(s);
                    float h = H(_pos[s]);
                    lo = Mathf.Min(lo, h);
                    hi = Mathf.Max(hi, h);
                    int i = _col[s] / _nj;
                    int j = _col[s] % _nj;
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int ni = i + di;
                            int nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                            List<int> cell = _cells[ni * _nj + nj];
                            if (cell == null) continue;
                            foreach (int t in cell)
                            {
                                if (_stair[t] && !seen[t] && Mathf.Abs(H(_pos[t]) - h) <= StairClimb)
                                {
                                    seen[t] = true;
                                    st.Push(t);
                                }
                            }
                        }
                    }
                }
                if (comp.Count < 3 || hi - lo < Cell) continue;
                // The head points outward from the mean of treads 0.12 to 0.5 m below the top
                // toward the mean of the top 0.12 m; the foot does the reverse. A direction that
                // comes out too short falls back to the foot-to-head direction.
                Vector3 head = Band(comp, hi - 0.12f, hi);
                Vector3 belowHead = Band(comp, hi - 0.5f, hi - 0.12f);
                Vector3 foot = Band(comp, lo, lo + 0.12f);
                Vector3 aboveFoot = Band(comp, lo + 0.12f, lo + 0.5f);
                Vector3 outHead = Flat(head - belowHead);
                Vector3 outFoot = Flat(aboveFoot - foot);
                Vector3 along = Flat(head - foot);
                if (outHead.sqrMagnitude < 0.001f) outHead = along;
                if (outFoot.sqrMagnitude < 0.001f) outFoot = along;
                int exit = outHead.sqrMagnitude < 0.001f ? -1 : LandingSpot(head, outHead.normalized);
                int entry = outFoot.sqrMagnitude < 0.001f ? -1 : LandingSpot(foot, -outFoot.normalized);
                // If one spot would serve as both ends, it stays only as the exit.
                if (exit >= 0 && entry == exit) entry = -1;
                float mid = (lo + hi) * 0.5f;
                // Where an end has a landing, removes links between the flight's treads and
                // non-tread spots in the same or neighbouring columns near that end, so she uses
                // the landing instead. Example: for lo 0, hi 2.0 and mid 1.0, a spot at 1.1 is on
                // the upper side but below 2.0 − 0.6, so it keeps its link.
                foreach (int s in comp)
                {
                    int i = _col[s] / _nj;
                    int j = _col[s] % _nj;
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int ni = i + di;
                            int nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                            List<int> cell = _cells[ni * _nj + nj];
                            if (cell == null) continue;
                            foreach (int t in cell)
                            {
                                if (_stair[t]) continue;
                                float ht = H(_pos[t]);
                                bool upper = ht >= mid;
                                if ((upper ? ht >= hi - EndBand : ht <= lo + EndBand) && (upper ? exit >= 0 : entry >= 0))
                                    _links.Remove(Key(s, t));
                            }
                        }
                    }
                }
                // Land joins each landing, both ways, to the end tread nearest it horizontally
                // within the top or bottom 0.12 m.
                if (exit >= 0) Land(exit, EndTread(comp, _pos[exit], hi - 0.12f, hi));
                if (entry >= 0) Land(entry, EndTread(comp, _pos[entry], lo, lo + 0.12f));
                ends.Add("foot " + foot.ToString("F1") + " entry " + (entry >= 0 ? _pos[entry].ToString("F1") : "NONE")
                    + ", head " + head.ToString("F1") + " exit " + (exit >= 0 ? _pos[exit].ToString("F1") : "NONE"));
            }
            // Returns an empty string when no flight got this far, so the readout adds nothing.
            if (ends.Count <= 0) return "";
            return "; stair ends: " + string.Join("; ", ends.ToArray());
        }

        /// <summary>
        /// Mean position of the treads whose heights lie in lo..hi, or the zero vector when none
        /// do.
        /// </summary>
        private Vector3 Band(List<int> comp, float lo, float hi)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (int s in comp)
            {
                float h = H(_pos[s]);
                if (h >= lo && h <= hi)
                {
                    sum += _pos[s];
                    count++;
                }
            }
            if (count <= 0) return Vector3.zero;
            return sum / count;
        }

        /// <summary>
        /// Steps outward from the end every 0.2 m from 0.25 m to 1.25 m. At each step it takes the
        /// resting spot within StairClimb of the end's height that lies nearest that point,
        /// searching the 3 by 3 columns round it. The first such spot with a clear way back to the
        /// end is returned, or -1 if none.
        /// </summary>
        private int LandingSpot(Vector3 end, Vector3 dir)
        {
            float h = H(end);
            for (float d = 0.25f; d <= 1.25f; d += Cell)
            {
                Vector3 at = end + dir * d;
                int i, j;
                if (!ColumnOf(at, out i, out j)) continue;
                int best = -1;
                float bestDist = float.MaxValue;
                for (int di = -1; di <= 1; di++)
                {
                    for (int dj = -1; dj <= 1; dj++)
                    {
                        int ni = i + di;
                        int nj = j + dj;
                        if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                        List<int> cell = _cells[ni * _nj + nj];
                        if (cell == null) continue;
                        foreach (int s in cell)
                        {
                            if (Rests(s) && Mathf.Abs(H(_pos[s]) - h) <= StairClimb)
                            {
                                float dist = Flat(_pos[s] - at).magnitude;
                                if (dist < bestDist)
                                {
                                    bestDist = dist;
                                    best = s;
                                }
                            }
                        }
                    }
                }
                if (best >= 0 && WayClear(end, _pos[best])) return best;
            }
            return -1;
        }

        /// <summary>
        /// The tread in the height band nearest near horizontally, or -1 when the band is empty.
        /// </summary>
        private int EndTread(List<int> comp, Vector3 near, float lo, float hi)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            foreach (int s in comp)
            {
                float h = H(_pos[s]);
                if (h < lo || h > hi) continue;
                float dist = Flat(_pos[s] - near).magnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Records the pair in both directions, so Next offers the move from either side. A
        /// negative index means there is no landing, and nothing is added.
        /// </summary>
        private void Land(int spot, int tread)
        {
            if (spot < 0 || tread < 0) return;
            List<int> list;
            if (!_landing.TryGetValue(spot, out list)) _landing[spot] = list = new List<int>(2);
            list.Add(tread);
            if (!_landing.TryGetValue(tread, out list)) _landing[tread] = list = new List<int>(2);
            list.Add(spot);
        }

        /// <summary>
        /// A spot rests if it is not a tread and its level has at least MinRest spots. Indices past
        /// the level table, such as spots appended after LevelPatches, rest unless they are treads.
        /// </summary>
        private bool Rests(int s)
        {
            return !_stair[s] && (s >= _levelSize.Length || _levelSize[s] >= MinRest);
        }

        /// <summary>
        /// Same flood as the final area pass in FindFlights. It runs earlier, while tight floors
        /// are still listed, and its labels serve only GapReport.
        /// </summary>
        private IEnumerator FloodAreas()
        {
            int work = 0;
            int[] area = new int[_pos.Count];
            Stack<int> st = new Stack<int>();
            for (int s0 = 0; s0 < _pos.Count; s0++)
            {
                if (area[s0] != 0) continue;
                area[s0] = s0 + 1;
                st.Push(s0);
                while (st.Count > 0)
                {
                    if ((++work & 4095) == 0) yield return null;
                    int s = st.Pop();
                    foreach (int t in Next(s))
                    {
                        if (area[t] == 0)
                        {
                            area[t] = s0 + 1;
                            st.Push(t);
                        }
                    }
                }
            }
            _flood = area;
        }

        /// <summary>
        /// Counts spots per area label.
        /// </summary>
        private static Dictionary<int, int> AreaSizes(int[] area)
        {
            Dictionary<int, int> sizes = new Dictionary<int, int>();
            foreach (int a in area)
            {
                int n;
                sizes.TryGetValue(a, out n);
                sizes[a] = n + 1;
            }
            return sizes;
        }

        // Where the biggest areas come nearest the main one, for the readout.
        private string GapReport(int[] area)
        {
            // Takes areas with at least BigArea spots. For the second to fourth largest, it finds
            // the spots within two columns of the largest area that differ least from it in
            // height. For the second largest it also adds height profiles through that spot. With
            // fewer than two big areas it returns an empty string.
            Dictionary<int, int> sizes = AreaSizes(area);
            List<int> big = new List<int>();
            foreach (KeyValuePair<int, int> e in sizes)
                if (e.Value >= BigArea) big.Add(e.Key);
            if (big.Count < 2) return "";
            big.Sort((x, y) => sizes[y].CompareTo(sizes[x]));
            StringBuilder sb = new StringBuilder();
            for (int k = 1; k < big.Count && k < 4; k++)
            {
                int near = -1;
                int main = -1;
                float gap = float.MaxValue;
                for (int s = 0; s < _pos.Count; s++)
                {
                    if (area[s] != big[k]) continue;
                    int i = _col[s] / _nj;
                    int j = _col[s] % _nj;
                    float h = H(_pos[s]);
                    for (int di = -2; di <= 2; di++)
                    {
                        for (int dj = -2; dj <= 2; dj++)
                        {
                            int ni = i + di;
                            int nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                            List<int> cell = _cells[ni * _nj + nj];
                            if (cell == null) continue;
                            foreach (int t in cell)
                            {
                                if (area[t] != big[0]) continue;
                                float dh = Mathf.Abs(H(_pos[t]) - h);
                                if (dh < gap)
                                {
                                    gap = dh;
                                    near = s;
                                    main = t;
                                }
                            }
                        }
                    }
                }
                sb.Append("; ").Append(sizes[big[k]]).Append(" spots apart from the main ").Append(sizes[big[0]]);
                if (near < 0)
                {
                    sb.Append(": nowhere near each other");
                }
                else
                {
                    sb.Append(": nearest at ").Append(_pos[near].ToString("F2")).Append(" and ").Append(_pos[main].ToString("F2"))
                        .Append(", ").Append(gap.ToString("F2")).Append(" m apart in height");
                    if (k == 1)
                    {
                        int ci = _col[near] / _nj;
                        int cj = _col[near] % _nj;
                        sb.Append("; along her:");
                        Profile(sb, ci, cj, 1, 0);
                        sb.Append("; across her:");
                        Profile(sb, ci, cj, 0, 1);
                    }
                }
            }
            return sb.ToString();
        }

        // The heights in the columns along a line through a column, for the readout.
        private void Profile(StringBuilder sb, int i0, int j0, int di, int dj)
        {
            // Walks 8 columns either way from (i0, j0) along (di, dj). For each non-empty column
            // it writes the centre's local x and z and its heights from the top down, tagged s for
            // a tread, F for a resting floor, f for a floor that does not rest, and T for a tight
            // floor.
            List<KeyValuePair<float, char>> column = new List<KeyValuePair<float, char>>();
            for (int k = -8; k <= 8; k++)
            {
                int i = i0 + di * k;
                int j = j0 + dj * k;
                if (i < 0 || j < 0 || i >= _ni || j >= _nj) continue;
                int c = i * _nj + j;
                column.Clear();
                if (_cells[c] != null)
                {
                    foreach (int s in _cells[c])
                        column.Add(new KeyValuePair<float, char>(H(_pos[s]), _stair[s] ? 's' : Rests(s) ? 'F' : 'f'));
                }
                for (int t = 0; t < _tightCol.Count; t++)
                {
                    if (_tightCol[t] == c) column.Add(new KeyValuePair<float, char>(H(_tightPos[t]), 'T'));
                }
                if (column.Count == 0) continue;
                column.Sort((x, y) => y.Key.CompareTo(x.Key));
                Vector3 flat = ColumnFlat(i, j);
                sb.Append(" | ").Append(flat.x.ToString("F1")).Append(',').Append(flat.z.ToString("F1")).Append(':');
                foreach (KeyValuePair<float, char> e in column)
                    sb.Append(' ').Append(e.Value).Append(e.Key.ToString("F2"));
            }
        }

        /// <summary>
        /// A collider counts if _mine accepts it and it is not under Refs.charController's
        /// transform, when that is set.
        /// </summary>
        private bool Counted(Collider c)
        {
            if (!_mine(c)) return false;
            return Refs.charController == null || !c.transform.IsChildOf(Refs.charController.transform);
        }

        /// <summary>
        /// Pose relative to the walk transform, so moving the whole object does not read as a
        /// change. On records whether the collider is enabled and active in the hierarchy.
        /// </summary>
        private Pose PoseOf(Collider c)
        {
            return new Pose
            {
                On = c.enabled && c.gameObject.activeInHierarchy,
                P = _walk.InverseTransformPoint(c.transform.position),
                R = Quaternion.Inverse(_walk.rotation) * c.transform.rotation
            };
        }

        /// <summary>
        /// With a watched box set, this records the counted colliders in it now and schedules a
        /// rescan 30 s later. Otherwise it records every counted child collider of the walk
        /// transform, inactive ones included. ReadMoved compares against these poses.
        /// </summary>
        private void NotePoses()
        {
            _poses.Clear();
            if (_walk == null) return;
            if (_areaHalf.x > 0f)
            {
                _areaCols = new List<Collider>();
                _rescanAt = Time.time + 30f;
                foreach (Collider c in AreaNow())
                {
                    if (Counted(c))
                    {
                        _areaCols.Add(c);
                        _poses[c] = PoseOf(c);
                    }
                }
                return;
            }
            _walk.GetComponentsInChildren<Collider>(true, _colBuf);
            foreach (Collider c in _colBuf)
            {
                if (Counted(c)) _poses[c] = PoseOf(c);
            }
        }

        /// <summary>
        /// World-aligned box around the walk transform's local point at the map's mid height, set
        /// on the local y axis, ignoring triggers.
        /// </summary>
        private Collider[] AreaNow()
        {
            return Physics.OverlapBox(_walk.TransformPoint(new Vector3(0f, (_top + _bottom) * 0.5f, 0f)), _areaHalf, Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The box spans radius each way across and half the height range upward, at least 1 m.
        /// Call this before Build for NotePoses to use it.
        /// </summary>
        internal void UseArea(float radius, float lo, float hi)
        {
            _areaHalf = new Vector3(radius, Mathf.Max(1f, (hi - lo) * 0.5f), radius);
        }

        // Whether any counted collider has moved, appeared or gone since the map was read.
        internal bool ReadMoved(List<Collider> moved, out int sig)
        {
            // Every 30 s in box mode, adds colliders that have entered the box to the watch list.
            // Each counted collider is flagged if it turned on or off, moved more than 1 cm, or
            // turned more than half a degree, or if it is new and on. Flagged colliders are added
            // to moved and folded into sig.
            moved.Clear();
            sig = 0;
            bool changed = false;
            int known = 0;
            if (_walk == null) return false;
            if (_areaCols != null && Time.time >= _rescanAt)
            {
                _rescanAt = Time.time + 30f;
                foreach (Collider c in AreaNow())
                {
                    if (Counted(c) && !_poses.ContainsKey(c) && !_areaCols.Contains(c)) _areaCols.Add(c);
                }
            }
            if (_areaCols == null) _walk.GetComponentsInChildren<Collider>(true, _colBuf);
            foreach (Collider c in _areaCols ?? _colBuf)
            {
                if (!Counted(c)) continue;
                Pose now = PoseOf(c);
                Pose before;
                bool had = _poses.TryGetValue(c, out before);
                if (had) known++;
                // Skips colliders whose pivot is above the map's top both now and before, so
                // things moving overhead do not count.
                if (!(H(now.P) <= _top || had && H(before.P) <= _top)) continue;
                bool differs = had
                    ? before.On != now.On || now.On && ((now.P - before.P).sqrMagnitude > 0.0001f || Quaternion.Angle(now.R, before.R) > 0.5f)
                    : now.On;
                if (!differs) continue;
                changed = true;
                moved.Add(c);
                // Folds the instance id, the position in 2 cm steps, two rotation components and
                // the on flag into a running hash. Callers can tell one set of changes from
                // another, although different changes may give the same value.
                sig = sig * 31 + c.GetInstanceID() + Mathf.RoundToInt(now.P.x * 50f) + Mathf.RoundToInt(now.P.y * 50f) * 7
                    + Mathf.RoundToInt(now.P.z * 50f) * 13 + Mathf.RoundToInt(now.R.x * 100f) * 17 + Mathf.RoundToInt(now.R.z * 100f) * 19 + (now.On ? 1 : 0);
            }
            // If fewer noted colliders were found than were noted, some were destroyed or left the
            // list, and that counts as a change too.
            if (known != _poses.Count)
            {
                changed = true;
                sig = sig * 31 + 1 + _poses.Count - known;
            }
            return changed;
        }

        private bool WayClear(Vector3 a, Vector3 b)
        {
            return LineOpen(a, b, 0.25f) || LineOpen(a, b, 0.5f) || OverTheStep(a, b);
        }

        /// <summary>
        /// Tests a rise from just above the higher point to LastStep above it, then a move across
        /// at that height to above the lower point. Each leg is cast both ways, since a Unity
        /// raycast does not report a collider its start lies inside.
        /// </summary>
        private bool OverTheStep(Vector3 a, Vector3 b)
        {
            Vector3 upper = H(a) >= H(b) ? a : b;
            Vector3 lower = H(a) >= H(b) ? b : a;
            Vector3 foot = _walk.TransformPoint(upper + _up * 0.02f);
            Vector3 above = _walk.TransformPoint(upper + _up * LastStep);
            Vector3 over = _walk.TransformPoint(Flat(lower) + _up * (H(upper) + LastStep));
            return SegmentOpen(foot, above) && SegmentOpen(above, foot) && SegmentOpen(above, over) && SegmentOpen(over, above);
        }

        // Keeps only the small level sheets of a group; a big level sheet is a floor, not treads.
        private void DropSheets(List<int> group, float[] hs, int[] col)
        {
            // Splits the group into sheets of treads joined within LevelStep in the same or
            // neighbouring columns. Only sheets under SheetSpots are kept, and the group list is
            // rewritten in place.
            Dictionary<int, List<int>> byCol = new Dictionary<int, List<int>>();
            foreach (int s in group)
            {
                List<int> list;
                if (!byCol.TryGetValue(col[s], out list)) byCol[col[s]] = list = new List<int>(3);
                list.Add(s);
            }
            HashSet<int> seen = new HashSet<int>();
            Stack<int> st = new Stack<int>();
            List<int> sheet = new List<int>();
            List<int> kept = new List<int>(group.Count);
            foreach (int s0 in group)
            {
                if (!seen.Add(s0)) continue;
                sheet.Clear();
                st.Push(s0);
                while (st.Count > 0)
                {
                    int s = st.Pop();
                    sheet.Add(s);
                    int i = col[s] / _nj;
                    int j = col[s] % _nj;
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            int ni = i + di;
                            int nj = j + dj;
                            List<int> there;
                            if (ni >= 0 && nj >= 0 && ni < _ni && nj < _nj && byCol.TryGetValue(ni * _nj + nj, out there))
                            {
                                foreach (int t in there)
                                {
                                    if (Mathf.Abs(hs[t] - hs[s]) <= LevelStep && seen.Add(t)) st.Push(t);
                                }
                            }
                        }
                    }
                }
                if (sheet.Count < SheetSpots) kept.AddRange(sheet);
            }
            group.Clear();
            group.AddRange(kept);
        }

        /// <summary>
        /// Spread of the group across the foot-to-head direction. It returns 0 when foot and head
        /// are within 1 cm horizontally, so such a group passes the width test.
        /// </summary>
        private float FlightWidth(List<int> group, int nSpots, Vector3 foot, Vector3 head)
        {
            Vector3 along = Flat(head - foot);
            if (along.sqrMagnitude < 0.0001f) return 0f;
            Vector3 across = Vector3.Cross(_up, along.normalized);
            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (int s in group)
            {
                float d = Vector3.Dot(s < nSpots ? _pos[s] : _tightPos[s - nSpots], across);
                min = Mathf.Min(min, d);
                max = Mathf.Max(max, d);
            }
            return max - min;
        }

        private bool LineOpen(Vector3 a, Vector3 b, float over)
        {
            return SegmentOpen(_walk.TransformPoint(a + _up * over), _walk.TransformPoint(b + _up * over));
        }

        /// <summary>
        /// Open when the ray from one point to the other hits none of the object's colliders. A
        /// segment under 1 mm always counts as open.
        /// </summary>
        private bool SegmentOpen(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            if (len < 0.001f) return true;
            int n = Physics.RaycastNonAlloc(from, d / len, _hits, len, -1, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                if (_mine(_hits[k].collider)) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the jump as an L: straight up from 0.1 m above the lower spot to 0.2 m above the
        /// higher spot's height, then across to above the higher spot. Each leg is cast both ways.
        /// </summary>
        private bool JumpClear(Vector3 a, Vector3 b)
        {
            Vector3 lower = H(a) <= H(b) ? a : b;
            Vector3 upper = H(a) <= H(b) ? b : a;
            float top = H(upper) + 0.2f;
            Vector3 start = _walk.TransformPoint(lower + _up * 0.1f);
            Vector3 rise = _walk.TransformPoint(Flat(lower) + _up * top);
            Vector3 over = _walk.TransformPoint(Flat(upper) + _up * top);
            return SegmentOpen(start, rise) && SegmentOpen(rise, start) && SegmentOpen(rise, over) && SegmentOpen(over, rise);
        }

        /// <summary>
        /// Packs an unordered pair into a long with the smaller index in the high 32 bits, so
        /// Key(a, b) equals Key(b, a). Example: Key(7, 3) = 3 &lt;&lt; 32 | 7.
        /// </summary>
        private static long Key(int a, int b)
        {
            if (a >= b) return (long)b << 32 | (uint)a;
            return (long)a << 32 | (uint)b;
        }

        /// <summary>
        /// True when local's column holds a tread within 3 cm of local's height.
        /// </summary>
        internal bool IsStair(Vector3 local)
        {
            int i, j;
            if (!ColumnOf(local, out i, out j)) return false;
            List<int> cell = _cells[i * _nj + j];
            if (cell == null) return false;
            float h = H(local);
            foreach (int s in cell)
            {
                if (_stair[s] && Mathf.Abs(H(_pos[s]) - h) < 0.03f) return true;
            }
            return false;
        }

        // Reads one column top to bottom: every upward-facing floor met, and those she fits on.
        internal static int Floors(Transform walk, Vector3 up, Func<Collider, bool> mine, Vector3 flat, float lo, float hi, List<Vector3> found, bool body, List<Vector3> tight = null, PetBody pet = null)
        {
            // Casts straight down in world space from hi above the column. After each hit on the
            // object it restarts 3 cm past that hit, at most 10 times, until lo is passed. A hit
            // facing up more than 0.6 is counted as met. It goes into found when body is false, or
            // when it faces up more than FloorCos and the pet's capsule fits. Otherwise it goes
            // into tight, if that is given and the hit is steep enough.
            found.Clear();
            if (tight != null) tight.Clear();
            int met = 0;
            // Sets the column point's height to hi before converting to world space, so the first
            // cast starts at the map's top.
            Vector3 origin = walk.TransformPoint(flat - up * Vector3.Dot(flat, up) + up * hi);
            float left = hi - lo;
            for (int k = 0; k < 10 && left > 0.05f; k++)
            {
                RaycastHit best = default(RaycastHit);
                bool any = false;
                int n = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, left, -1, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (mine(_hits[i].collider) && (!any || _hits[i].distance < best.distance))
                    {
                        best = _hits[i];
                        any = true;
                    }
                }
                if (!any) break;
                float facing = Vector3.Dot(best.normal, Vector3.up);
                if (facing > 0.6f)
                {
                    met++;
                    if (!body || facing > FloorCos && BodyFits(best.point, mine, pet ?? PetBody.Dog))
                        found.Add(walk.InverseTransformPoint(best.point));
                    else if (tight != null && facing > FloorCos)
                        tight.Add(walk.InverseTransformPoint(best.point));
                }
                // Steps just past the hit so the next cast starts below this surface, and shortens
                // the remaining range by the same amount.
                float step = best.distance + 0.03f;
                origin += Vector3.down * step;
                left -= step;
            }
            return met;
        }

        /// <summary>
        /// Overlaps a capsule with radius R between heights Lo and Hi above the floor point. The
        /// body fits only when none of the object's colliders is inside it.
        /// </summary>
        internal static bool BodyFits(Vector3 floorWorld, Func<Collider, bool> mine, PetBody pet)
        {
            int n = Physics.OverlapCapsuleNonAlloc(floorWorld + Vector3.up * pet.Lo, floorWorld + Vector3.up * pet.Hi, pet.R, _over, -1, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                if (mine(_over[k])) return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the nearest spot within one ring of columns and 0.5 m of height for the given
        /// seconds. Nothing is closed if no spot is found, and Nearest skips spots that are already
        /// shut.
        /// </summary>
        internal void Shut(Vector3 local, float seconds)
        {
            int s = Nearest(local, 1, 0.5f);
            if (s >= 0) _shut[s] = Time.time + seconds;
        }

        private bool Open(int s)
        {
            float until;
            return !_shut.TryGetValue(s, out until) || Time.time >= until;
        }

        /// <summary>
        /// Searches rings of columns outward from p's column, ring r being the columns exactly r
        /// away. Open spots within maxDh score their horizontal distance, plus three times the
        /// height difference, plus 0.6 for a tread. Example: a floor 0.3 m away and 0.1 m off
        /// scores 0.6, beating a tread 0.1 m away at the same height, which scores 0.7. Returns -1
        /// if none.
        /// </summary>
        internal int Nearest(Vector3 p, int rings, float maxDh = 99f)
        {
            int i0, j0;
            ColumnOf(p, out i0, out j0);
            int best = -1;
            float bestScore = float.MaxValue;
            float h = H(p);
            for (int r = 0; r <= rings; r++)
            {
                for (int di = -r; di <= r; di++)
                {
                    for (int dj = -r; dj <= r; dj++)
                    {
                        if (Mathf.Max(Mathf.Abs(di), Mathf.Abs(dj)) != r) continue;
                        int i = i0 + di;
                        int j = j0 + dj;
                        if (i < 0 || j < 0 || i >= _ni || j >= _nj) continue;
                        List<int> cell = _cells[i * _nj + j];
                        if (cell == null) continue;
                        foreach (int s in cell)
                        {
                            float dh = Mathf.Abs(H(_pos[s]) - h);
                            if (dh > maxDh || !Open(s)) continue;
                            Vector3 d = _pos[s] - p;
                            d -= _up * Vector3.Dot(d, _up);
                            float score = d.magnitude + dh * 3f + (_stair[s] ? 0.6f : 0f);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                best = s;
                            }
                        }
                    }
                }
                // Ring 0 alone never ends the search, so a spot in a neighbouring column can still
                // beat one in p's own column.
                if (best >= 0 && r >= 1) break;
            }
            return best;
        }

        /// <summary>
        /// Yields the spots she can move to from s. Landings come first, then moves into the eight
        /// neighbouring columns. Floor to floor is allowed within Climb, and diagonally only when
        /// both side columns have floor within Climb. Tread to tread is allowed within StairClimb,
        /// a move between tread and floor only over a stored link, and hops where recorded. Shut
        /// spots are never yielded, and a spot can be yielded twice.
        /// </summary>
        private IEnumerable<int> Next(int s)
        {
            int c = _col[s];
            int i = c / _nj;
            int j = c % _nj;
            float h = H(_pos[s]);
            bool tread = _stair[s];
            List<int> landed;
            if (_landing.TryGetValue(s, out landed))
            {
                foreach (int t in landed)
                {
                    if (Open(t)) yield return t;
                }
            }
            for (int di = -1; di <= 1; di++)
            {
                for (int dj = -1; dj <= 1; dj++)
                {
                    if (di == 0 && dj == 0) continue;
                    int ni = i + di;
                    int nj = j + dj;
                    if (ni < 0 || nj < 0 || ni >= _ni || nj >= _nj) continue;
                    List<int> cell = _cells[ni * _nj + nj];
                    if (cell == null) continue;
                    // A diagonal step between floors is plain only if both columns it cuts past
                    // have floor within Climb, so she does not clip a corner.
                    bool plain = !tread && (di == 0 || dj == 0 || Joined(i + di, j, h) >= 0 && Joined(i, j + dj, h) >= 0);
                    foreach (int t in cell)
                    {
                        float dh = Mathf.Abs(H(_pos[t]) - h);
                        if (plain && !_stair[t] && dh <= _pet.Climb && Open(t))
                        {
                            yield return t;
                            continue;
                        }
                        if ((tread || _stair[t]) && dh <= StairClimb && Open(t) && (tread && _stair[t] || _links.Contains(Key(s, t))))
                        {
                            yield return t;
                            continue;
                        }
                        if (_hops.Count > 0 && !tread && !_stair[t] && Open(t) && _hops.Contains(Key(s, t)))
                            yield return t;
                    }
                }
            }
        }

        /// <summary>
        /// The open, non-tread spot in column (i, j) nearest height h within Climb. Returns -1 when
        /// there is none, or when the column is off the grid or empty.
        /// </summary>
        private int Joined(int i, int j, float h)
        {
            if (i < 0 || j < 0 || i >= _ni || j >= _nj) return -1;
            List<int> cell = _cells[i * _nj + j];
            if (cell == null) return -1;
            int best = -1;
            float bestDh = _pet.Climb;
            foreach (int s in cell)
            {
                if (_stair[s]) continue;
                float dh = Mathf.Abs(H(_pos[s]) - h);
                if (dh <= bestDh && Open(s))
                {
                    bestDh = dh;
                    best = s;
                }
            }
            return best;
        }

        internal int Treads
        {
            get
            {
                int n = 0;
                foreach (bool stair in _stair)
                    if (stair) n++;
                return n;
            }
        }

        internal int Hops { get { return _hops.Count; } }

        // How many of the eight columns round a spot she can step into.
        private int Room(int s)
        {
            // Counts neighbouring columns holding an open floor within Climb of the spot's height.
            // 8 means floor on all sides.
            int c = _col[s];
            int i = c / _nj;
            int j = c % _nj;
            int n = 0;
            float h = H(_pos[s]);
            for (int di = -1; di <= 1; di++)
            {
                for (int dj = -1; dj <= 1; dj++)
                {
                    if ((di != 0 || dj != 0) && Joined(i + di, j + dj, h) >= 0) n++;
                }
            }
            return n;
        }

        /// <summary>
        /// On failure, spot is p unchanged.
        /// </summary>
        internal bool NearestSpot(Vector3 p, int rings, float maxDh, out Vector3 spot)
        {
            int s = Nearest(p, rings, maxDh);
            spot = s >= 0 ? _pos[s] : p;
            return s >= 0;
        }

        /// <summary>
        /// From maps to its nearest spot within six rings, and to to one within ten rings and
        /// LastStep of height. The answer is yes when both exist and share an area. Before areas
        /// exist, or for spots past the area table, finding both ends is enough.
        /// </summary>
        internal bool InReach(Vector3 from, Vector3 to)
        {
            int a = Nearest(from, 6, 99f);
            int b = Nearest(to, 10, LastStep);
            return a >= 0 && b >= 0 && (_area == null || a >= _area.Length || b >= _area.Length || _area[a] == _area[b]);
        }

        internal bool RoofedAt(Vector3 local)
        {
            return Roofed(_walk.TransformPoint(local));
        }

        /// <summary>
        /// Exact lookup: both points must lie within 1 cm of a spot's height in their own columns,
        /// and the pair must be a recorded hop.
        /// </summary>
        internal bool IsJump(Vector3 a, Vector3 b)
        {
            if (_hops.Count == 0) return false;
            int sa = SpotAt(a);
            int sb = SpotAt(b);
            return sa >= 0 && sb >= 0 && _hops.Contains(Key(sa, sb));
        }

        /// <summary>
        /// First spot in p's column within 1 cm of p's height, or -1.
        /// </summary>
        private int SpotAt(Vector3 p)
        {
            int i, j;
            if (!ColumnOf(p, out i, out j)) return -1;
            List<int> cell = _cells[i * _nj + j];
            if (cell == null) return -1;
            float h = H(p);
            foreach (int s in cell)
            {
                if (Mathf.Abs(H(_pos[s]) - h) < 0.01f) return s;
            }
            return -1;
        }

        /// <summary>
        /// Finds the area with the most spots; on a tie, the first to reach the count wins. It then
        /// tries up to 300 random spots for one in that area that rests, has floor on all eight
        /// sides and passes free. It can fail even when such a spot exists.
        /// </summary>
        internal bool MainDeck(out Vector3 spot, Func<Vector3, bool> free = null)
        {
            spot = Vector3.zero;
            if (_area == null || _area.Length == 0) return false;
            Dictionary<int, int> counts = new Dictionary<int, int>();
            int main = -1;
            int mainCount = 0;
            foreach (int a in _area)
            {
                int n;
                counts.TryGetValue(a, out n);
                counts[a] = n = n + 1;
                if (n > mainCount)
                {
                    mainCount = n;
                    main = a;
                }
            }
            for (int k = 0; k < 300; k++)
            {
                int s = UnityEngine.Random.Range(0, _area.Length);
                if (_area[s] == main && Rests(s) && Room(s) >= 8 && (free == null || free(_pos[s])))
                {
                    spot = _pos[s];
                    return true;
                }
            }
            return false;
        }

        // A middle spot on each small raised patch she can hop up onto.
        internal void Perches(List<Vector3> into)
        {
            // For each raised patch of 4 to 150 spots, adds the non-tread spot nearest the patch's
            // mean position that has floor in at least four neighbouring columns. A patch with no
            // such spot is skipped.
            into.Clear();
            foreach (int p in _raised)
            {
                if (_patchSize[p] < 4 || _patchSize[p] > 150) continue;
                Vector3 centre = Vector3.zero;
                int n = 0;
                for (int s = 0; s < _patchOf.Length; s++)
                {
                    if (_patchOf[s] == p && !_stair[s])
                    {
                        centre += _pos[s];
                        n++;
                    }
                }
                if (n == 0) continue;
                centre /= n;
                int best = -1;
                float bestDist = float.MaxValue;
                for (int s = 0; s < _patchOf.Length; s++)
                {
                    if (_patchOf[s] == p && !_stair[s] && Room(s) >= 4)
                    {
                        float d = (_pos[s] - centre).sqrMagnitude;
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = s;
                        }
                    }
                }
                if (best >= 0) into.Add(_pos[best]);
            }
        }

        /// <summary>
        /// Makes up to min(400, original spot count) random draws. It keeps spots in patches of at
        /// least 30 that rest, have floor all round, pass free, have nothing of the object 0.5 to
        /// 3.5 m above, and lie over about 1.22 m from every spot kept so far. It stops once want
        /// are kept.
        /// </summary>
        internal void OpenDeck(List<Vector3> into, int want, Func<Vector3, bool> free = null)
        {
            into.Clear();
            if (_patchOf.Length == 0) return;
            int tries = Mathf.Min(400, _patchOf.Length);
            for (int k = 0; k < tries && into.Count < want; k++)
            {
                int s = UnityEngine.Random.Range(0, _patchOf.Length);
                if (_patchSize[_patchOf[s]] < 30 || !Rests(s) || Room(s) < 8) continue;
                if (free != null && !free(_pos[s])) continue;
                if (Roofed(_walk.TransformPoint(_pos[s]))) continue;
                bool crowded = false;
                foreach (Vector3 other in into)
                {
                    if ((other - _pos[s]).sqrMagnitude < 1.5f)
                    {
                        crowded = true;
                        break;
                    }
                }
                if (!crowded) into.Add(_pos[s]);
            }
        }

        // A low-ceilinged spot she can reach, falling back to any shelter.
        internal bool Nook(Vector3 from, float maxDist, out Vector3 spot, Func<Vector3, bool> free = null)
        {
            // Samples resting, open spots in from's area within maxDist that pass free and have a
            // ceiling of the object within 2.3 m above the floor. It routes to the 12 lowest
            // scores and returns the first one actually reached; otherwise it falls back to
            // Shelter.
            spot = from;
            List<KeyValuePair<float, int>> candidates = new List<KeyValuePair<float, int>>();
            // Looks at every nth spot so that at most about 800 are tested with raycasts. For
            // example, 2400 spots give a stride of 3.
            int stride = Mathf.Max(1, _pos.Count / 800);
            int start = Nearest(from, 6, 99f);
            bool roofed;
            for (int s = 0; s < _pos.Count; s += stride)
            {
                if (!Rests(s) || !Open(s)) continue;
                if (start >= 0 && _area != null && s < _area.Length && start < _area.Length && _area[s] != _area[start]) continue;
                float dist = (_pos[s] - from).magnitude;
                if (dist > maxDist) continue;
                if (free != null && !free(_pos[s])) continue;
                Vector3 world = _walk.TransformPoint(_pos[s]);
                float ceiling = 9f;
                int n = Physics.RaycastNonAlloc(world + Vector3.up * 0.1f, Vector3.up, _hits, 2.2f, -1, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    if (_mine(_hits[k].collider)) ceiling = Mathf.Min(ceiling, _hits[k].distance);
                }
                if (ceiling > 2.2f) continue;
                // Lower ceilings win, distance costs 0.04 per metre, and a wall beside a spot
                // takes off 0.25. Example: a ceiling of 1.0 m, 5 m away, beside a wall, scores 1.0
                // + 0.2 − 0.25 = 0.95.
                candidates.Add(new KeyValuePair<float, int>(ceiling + dist * 0.04f - (Walled(world) ? 0.25f : 0f), s));
            }
            candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
            for (int k = 0; k < candidates.Count && k < 12; k++)
            {
                bool reached;
                Route(from, _pos[candidates[k].Value], out reached);
                if (reached)
                {
                    spot = _pos[candidates[k].Value];
                    return true;
                }
            }
            return Shelter(from, maxDist, out spot, out roofed);
        }

        // The lowest roofed spot, preferring the big areas and spots beside a wall.
        internal bool Interior(out Vector3 spot, Func<Vector3, bool> free = null)
        {
            // The first pass looks only at spots in areas of BigArea spots or more, and the second
            // pass at all spots, but only when the first found nothing. Sampled resting, free,
            // roofed spots score their height minus 0.3 when walled, and the lowest score wins.
            spot = Vector3.zero;
            bool found = false;
            float bestScore = float.MaxValue;
            int stride = Mathf.Max(1, _pos.Count / 800);
            Dictionary<int, int> sizes = new Dictionary<int, int>();
            if (_area != null)
            {
                foreach (int a in _area)
                {
                    int n;
                    sizes.TryGetValue(a, out n);
                    sizes[a] = n + 1;
                }
            }
            for (int pass = 0; pass < 2 && !found; pass++)
            {
                for (int s = 0; s < _pos.Count; s += stride)
                {
                    if (!Rests(s)) continue;
                    if (free != null && !free(_pos[s])) continue;
                    if (pass == 0 && _area != null && s < _area.Length && sizes[_area[s]] < BigArea) continue;
                    Vector3 world = _walk.TransformPoint(_pos[s]);
                    if (!Roofed(world)) continue;
                    float score = H(_pos[s]) - (Walled(world) ? 0.3f : 0f);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        spot = _pos[s];
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A* from the spot nearest from to the spot nearest to, with edge cost the straight
        /// distance between spots. The search tracks the best resting spot it expands, so if the
        /// goal is not popped within 200000 pops the path ends there. reached is true only when the
        /// real goal is popped. Returns null only when there is no start spot.
        /// </summary>
        internal List<Vector3> Route(Vector3 from, Vector3 to, out bool reached)
        {
            reached = false;
            int start = Nearest(from, 6, 99f);
            int goal = Nearest(to, 10, LastStep);
            if (start < 0) return null;
            // When the goal is in another area, walk to the nearest spot of her own instead.
            bool standIn = false;
            // If the goal is missing or in another area, the target becomes the resting, open spot
            // of her own area nearest to by horizontal distance plus three times the height
            // difference, and reached stays false.
            if (_area != null && start < _area.Length && (goal < 0 || goal < _area.Length && _area[goal] != _area[start]))
            {
                int best = -1;
                float bestScore = float.MaxValue;
                for (int s = 0; s < _area.Length; s++)
                {
                    if (_area[s] == _area[start] && Rests(s) && Open(s))
                    {
                        float score = Flat(_pos[s] - to).magnitude + Mathf.Abs(H(_pos[s]) - H(to)) * 3f;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            best = s;
                        }
                    }
                }
                if (best >= 0)
                {
                    goal = best;
                    standIn = true;
                }
            }
            Dictionary<int, int> prev = new Dictionary<int, int>();
            Dictionary<int, float> cost = new Dictionary<int, float>();
            Heap open = new Heap();
            cost[start] = 0f;
            open.Push(start, 0f);
            int end = start;
            float endScore = Rests(start) ? Flat(_pos[start] - to).magnitude + Mathf.Abs(H(_pos[start]) - H(to)) * 3f : float.MaxValue;
            int work = 0;
            // A spot can sit in the heap more than once. An old entry is expanded again, but it
            // only pushes neighbours whose cost it improves.
            while (open.Count > 0 && work++ < 200000)
            {
                int s = open.Pop();
                if (s == goal)
                {
                    end = goal;
                    reached = !standIn;
                    break;
                }
                float score = Flat(_pos[s] - to).magnitude + Mathf.Abs(H(_pos[s]) - H(to)) * 3f;
                if (score < endScore && Rests(s))
                {
                    endScore = score;
                    end = s;
                }
                float here = cost[s];
                foreach (int t in Next(s))
                {
                    float c = here + (_pos[t] - _pos[s]).magnitude;
                    float known;
                    if (cost.TryGetValue(t, out known) && known <= c) continue;
                    cost[t] = c;
                    prev[t] = s;
                    open.Push(t, c + (goal < 0 ? Flat(_pos[t] - to).magnitude : (_pos[t] - _pos[goal]).magnitude));
                }
            }
            // Follows prev back from the end spot. The start has no prev entry, so the walk stops
            // there.
            List<int> chain = new List<int>();
            int at = end;
            while (true)
            {
                chain.Add(at);
                if (!prev.ContainsKey(at)) break;
                at = prev[at];
            }
            chain.Reverse();
            // Skip the spots that a straight line over the floor, or up a flight, passes anyway.
            List<Vector3> path = new List<Vector3>();
            int l = 0;
            while (l < chain.Count)
            {
                path.Add(_pos[chain[l]]);
                int next = l + 1;
                if (_stair[chain[l]])
                {
                    while (next + 1 < chain.Count && _stair[chain[next]] && _stair[chain[next + 1]] && LineOpen(_pos[chain[l]], _pos[chain[next + 1]], 0.6f))
                        next++;
                }
                else
                {
                    int last = l + 1;
                    while (last < chain.Count - 1 && !_stair[chain[last]] && !_stair[chain[last + 1]])
                        last++;
                    for (int k = last; k > l + 1; k--)
                    {
                        if (LineClear(_pos[chain[l]], _pos[chain[k]]))
                        {
                            next = k;
                            break;
                        }
                    }
                }
                l = next;
            }
            return path;
        }

        private Vector3 Flat(Vector3 v)
        {
            return v - _up * Vector3.Dot(v, _up);
        }

        /// <summary>
        /// Makes up to 40 random draws for an open, resting spot whose horizontal distance from
        /// around lies between rMin and rMax and whose height is within 2.6 m. On failure, spot is
        /// around unchanged.
        /// </summary>
        internal bool RandomSpot(Vector3 around, float rMin, float rMax, out Vector3 spot)
        {
            spot = around;
            if (_pos.Count == 0) return false;
            float h = H(around);
            for (int k = 0; k < 40; k++)
            {
                int s = UnityEngine.Random.Range(0, _pos.Count);
                float d = Flat(_pos[s] - around).magnitude;
                if (d >= rMin && d <= rMax && Mathf.Abs(H(_pos[s]) - h) <= 2.6f && Open(s) && Rests(s))
                {
                    spot = _pos[s];
                    return true;
                }
            }
            return false;
        }

        // The nearest reachable roofed spot, or failing that the nearest one beside a wall.
        internal bool Shelter(Vector3 from, float maxDist, out Vector3 spot, out bool roofed)
        {
            // Sorts resting, open spots within maxDist by distance. The first pass takes roofed
            // ones and the second walled ones. Each pass routes to at most 12 candidates and
            // returns the first one reached, and roofed tells which pass succeeded.
            spot = from;
            roofed = false;
            List<KeyValuePair<float, int>> candidates = new List<KeyValuePair<float, int>>();
            for (int s = 0; s < _pos.Count; s++)
            {
                float d = (_pos[s] - from).magnitude;
                if (d <= maxDist && Open(s) && Rests(s))
                    candidates.Add(new KeyValuePair<float, int>(d, s));
            }
            candidates.Sort((x, y) => x.Key.CompareTo(y.Key));
            int stride = Mathf.Max(1, candidates.Count / 800);
            for (int pass = 0; pass < 2; pass++)
            {
                int tried = 0;
                for (int k = 0; k < candidates.Count; k += stride)
                {
                    int s = candidates[k].Value;
                    Vector3 world = _walk.TransformPoint(_pos[s]);
                    if (!(pass == 0 ? Roofed(world) : Walled(world))) continue;
                    bool reached;
                    Route(from, _pos[s], out reached);
                    if (reached)
                    {
                        spot = _pos[s];
                        roofed = pass == 0;
                        return true;
                    }
                    if (++tried >= 12) break;
                }
            }
            return false;
        }

        /// <summary>
        /// Casts straight up in world space for 3 m from 0.5 m above the floor. Any of the object's
        /// colliders there counts as a roof.
        /// </summary>
        private bool Roofed(Vector3 floorWorld)
        {
            int n = Physics.RaycastNonAlloc(floorWorld + Vector3.up * 0.5f, Vector3.up, _hits, 3f, -1, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                if (_mine(_hits[k].collider)) return true;
            }
            return false;
        }

        /// <summary>
        /// Casts four horizontal rays along the grid's axes, 0.3 m up and 0.55 m long. A hit on the
        /// object counts as a wall.
        /// </summary>
        private bool Walled(Vector3 floorWorld)
        {
            Vector3 along = _walk.TransformDirection(_along);
            Vector3 across = _walk.TransformDirection(_across);
            foreach (Vector3 dir in new Vector3[] { along, -along, across, -across })
            {
                int n = Physics.RaycastNonAlloc(floorWorld + Vector3.up * 0.3f, dir, _hits, 0.55f, -1, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    if (_mine(_hits[k].collider)) return true;
                }
            }
            return false;
        }

        internal bool LineOpen(Vector3 p, Vector3 q)
        {
            return Ready && LineClear(p, q);
        }

        // Whether she can walk straight from p to q over the mapped floor without a step too high.
        private bool LineClear(Vector3 p, Vector3 q)
        {
            // Samples every 0.1 m along the flat line. Each sample must find a floor in its column
            // within Climb of the current height, and that floor may differ by at most 0.1 m
            // before the height follows it. Finally, q must lie within Climb of the last height. A
            // steady ramp passes, while a 0.15 m step between samples fails even if Climb allows
            // it.
            Vector3 d = Flat(q - p);
            float len = d.magnitude;
            if (len < 0.001f) return Mathf.Abs(H(q) - H(p)) <= _pet.Climb;
            int n = Mathf.CeilToInt(len / 0.1f);
            float h = H(p);
            for (int k = 1; k <= n; k++)
            {
                Vector3 at = p + d * ((float)k / n);
                int i, j;
                if (!ColumnOf(at, out i, out j)) return false;
                int s = Joined(i, j, h);
                if (s < 0) return false;
                if (Mathf.Abs(H(_pos[s]) - h) > 0.1f) return false;
                h = H(_pos[s]);
            }
            return Mathf.Abs(H(q) - h) <= _pet.Climb;
        }

        /// <summary>
        /// Binary min-heap of spot indices keyed by priority, stored in a list where the children
        /// of k sit at 2k + 1 and 2k + 2. Equal keys come out in no set order.
        /// </summary>
        private sealed class Heap
        {
            private readonly List<KeyValuePair<float, int>> _h = new List<KeyValuePair<float, int>>();

            internal int Count { get { return _h.Count; } }

            /// <summary>
            /// Appends the entry and swaps it up past each parent with a larger key.
            /// </summary>
            internal void Push(int v, float p)
            {
                _h.Add(new KeyValuePair<float, int>(p, v));
                int k = _h.Count - 1;
                while (k > 0)
                {
                    int parent = (k - 1) / 2;
                    if (_h[parent].Key <= _h[k].Key) break;
                    KeyValuePair<float, int> tmp = _h[parent];
                    _h[parent] = _h[k];
                    _h[k] = tmp;
                    k = parent;
                }
            }

            /// <summary>
            /// Moves the last entry to the root and swaps it down to the smaller child until both
            /// children are no smaller. The caller checks Count first, since popping an empty heap
            /// throws.
            /// </summary>
            internal int Pop()
            {
                int top = _h[0].Value;
                KeyValuePair<float, int> last = _h[_h.Count - 1];
                _h.RemoveAt(_h.Count - 1);
                if (_h.Count > 0)
                {
                    _h[0] = last;
                    int k = 0;
                    while (true)
                    {
                        int left = k * 2 + 1;
                        int right = left + 1;
                        int smallest = k;
                        if (left < _h.Count && _h[left].Key < _h[smallest].Key) smallest = left;
                        if (right < _h.Count && _h[right].Key < _h[smallest].Key) smallest = right;
                        if (smallest == k) break;
                        KeyValuePair<float, int> tmp = _h[smallest];
                        _h[smallest] = _h[k];
                        _h[k] = tmp;
                        k = smallest;
                    }
                }
                return top;
            }
        }

        /// <summary>
        /// A collider's state relative to the walk transform, as noted by NotePoses and read back
        /// by ReadMoved.
        /// </summary>
        private struct Pose
        {
            public bool On;
            public Vector3 P;
            public Quaternion R;
        }
    }
}
