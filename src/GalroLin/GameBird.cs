using System;
using System.Collections.Generic;
using Crest;
using UnityEngine;

namespace GalroLin;

/// The booby's view of the game world: her boat, the sea, the weather and the land.
internal class GameBird : BirdWorld
{
    private readonly BirdKeeper K;
    private readonly BoatRefs _boat;
    private readonly BirdPerches _scan;
    private readonly Rigidbody _rb;
    private readonly Transform _model;
    /// The state machine flying her.
    internal BirdFlight Bird;

    private AudioSource _voice;
    private AudioSource _wings;
    private Vector3 _bearing = Vector3.forward;
    private float _landDist = float.MaxValue;
    private int _lastBeat = 0;
    private GameObject _fish;
    private float _readIn;
    private bool _hidden;
    private Vector3 _bow;
    private readonly SampleHeightHelper _sea = new SampleHeightHelper();

    internal GameBird(BirdKeeper k, BoatRefs boat, BirdPerches scan)
    {
        K = k;
        _boat = boat;
        _scan = scan;
        _rb = boat.GetComponent<Rigidbody>();
        _model = boat.boatModel != null ? boat.boatModel : boat.transform;
        Read();
    }

    /// Her voice: a spatial source on her body with a custom falloff over
    /// the range a setting turns. Her wings get a second source that carries
    /// further than a call.
    internal void Voice(GameObject on)
    {
        _voice = on.AddComponent<AudioSource>();
        _voice.spatialBlend = 1f;
        _voice.rolloffMode = AudioRolloffMode.Custom;
        _voice.minDistance = 1f;
        _voice.maxDistance = CallRange;
        _voice.playOnAwake = false;
        _voice.dopplerLevel = 0f;
        _voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff, CallFade());

        // her wings go farther than her calls.
        _wings = on.AddComponent<AudioSource>();
        _wings.spatialBlend = 1f;
        _wings.rolloffMode = AudioRolloffMode.Linear;
        _wings.minDistance = 3f;
        // At least 5 m, so the far end stays beyond the 3 m minDistance.
        _wings.maxDistance = Mathf.Max(5f, K.WingsHeardTo.Value);
        _wings.playOnAwake = false;
        _wings.dopplerLevel = 0f;
    }

    internal void Tick(float dt)
    {
        // _readIn starts at 0, so the first Tick reads straight away, then once a second.
        _readIn -= dt;
        if (_readIn > 0) return;
        _readIn = 1f;
        Read();

        // how far her voice reaches is the player's to turn at any time.
        if (_voice != null) _voice.maxDistance = CallRange;
    }

    private float CallRange => Mathf.Clamp(K.CallsHeardTo.Value, 10f, 220f);

    /// How her voice falls off: full strength close by, then down in steps
    /// to nothing at the end of the range.
    private static AnimationCurve CallFade()
    {
        // Distances are fractions of maxDistance. With CallRange 90 she is at full volume to 3 m,
        // half at 12 m, a quarter at 30 m, a tenth at 60 m and silent at 90 m.
        float[] d = { 0f, 1f / 30f, 4f / 30f, 10f / 30f, 20f / 30f, 1f };
        float[] v = { 1f, 1f, 0.5f, 0.25f, 0.1f, 0f };
        Keyframe[] keys = new Keyframe[d.Length];
        for (int i = 0; i < d.Length; i++)
        {
            // Each slope is that of the straight segment on either side, so the curve runs in
            // straight lines between keys, flat before the first and after the last.
            float inSlope = i > 0 ? (v[i] - v[i - 1]) / (d[i] - d[i - 1]) : 0f;
            float outSlope = i < d.Length - 1 ? (v[i + 1] - v[i]) / (d[i + 1] - d[i]) : 0f;
            keys[i] = new Keyframe(d[i], v[i], inSlope, outSlope);
        }
        return new AnimationCurve(keys);
    }

    /// The nearest land and its bearing, whether weather hides it, and the
    /// boat's bow.
    private void Read()
    {
        Vector3 at = _boat.transform.position;

        // how far the nearest patch of land is, so the booby notices it and
        // wants to land.
        _landDist = float.MaxValue;
        IslandDistanceTracker tracker = IslandDistanceTracker.instance;
        if (tracker != null && tracker.islands != null)
        {
            foreach (IslandHorizon isle in tracker.islands)
            {
                if (isle == null) continue;
                Vector3 where = isle.GetPosition();
                where.y = at.y;
                float d = Vector3.Distance(where, at);
                if (d < _landDist)
                {
                    _landDist = d;
                    _bearing = (where - at).normalized;
                }
            }
        }

        // and the weather: fog, hard rain or a storm short of severe hide
        // land she is sailing towards.
        Vector3 ground = BoatVelocity;
        ground.y = 0f;
        bool weather = RenderSettings.fogDensity >= K.FogAt.Value ||
                       (WeatherName == "rain" && WeatherLerp >= K.RainAt.Value) ||
                       (WeatherName == "storm" && !Severe);
        // && binds tighter than ||, so ForceFog alone hides land at any distance. Otherwise land
        // is hidden only in weather, under way at 1 knot or more, heading within 110 degrees of
        // it, inside the LandWithin range and more than 400 m off.
        _hidden = K.ForceFog || (weather && !Severe &&
                                    Knots >= 1f &&
                                    Vector3.Angle(ground, _bearing) <= 110f) &&
                     _landDist <= K.LandWithin.Value * BirdKeeper.SeaMile && _landDist > 400f;

        Vector3 bow = _model.TransformDirection(_scan.BowLocal);
        bow.y = 0f;
        // A bow pointing almost straight up or down has no horizontal direction, so world forward
        // stands in.
        _bow = bow.sqrMagnitude > 0.0001f ? bow.normalized : Vector3.forward;
    }

    internal static string WeatherName
    {
        get
        {
            // A missing or failing weather system reads as no weather at all.
            try { return WeatherStorms.instance != null ? WeatherStorms.instance.outCurrentWeather : ""; }
            catch (Exception) { return ""; }
        }
    }

    internal static float WeatherLerp
    {
        get
        {
            try { return WeatherStorms.instance != null ? WeatherStorms.instance.outCurrentLerp : 0f; }
            catch (Exception) { return 0f; }
        }
    }

    /// a storm, or rain that has come on hard.
    internal static bool Storming
    {
        get
        {
            string name = WeatherName;
            // Rain counts from 0.5 here, fixed, unlike the RainAt setting used for hiding land.
            return name == "storm" || (name == "rain" && WeatherLerp > 0.5f);
        }
    }

    /// The boat's way, in knots.
    internal float Knots
    {
        get
        {
            Vector3 velocity = BoatVelocity;
            velocity.y = 0f;
            return velocity.magnitude * BirdKeeper.MsToKnots;
        }
    }

    internal float LandMeters { get { return _landDist; } }

    /// Smooth water and fair weather, so she flies again.
    internal bool Calm
    {
        get
        {
            string name = WeatherName;
            // An empty name, given when there is no weather system, counts as fair.
            if (name != "clear" && name != "cloudy" && name != "") return false;
            // how far the hull leans off upright says whether the water is rough.
            float lean = Vector3.Angle(_model.TransformDirection(_scan.UpLocal), Vector3.up);
            float roughness = GalroLinPlugin.Instance != null ? GalroLinPlugin.Instance.RoughDegrees.Value : 15f;
            // With the default 15 degrees, the hull must lean less than 10.5 degrees.
            return lean < roughness * 0.7f && !HiddenLand && !Severe;
        }
    }

    internal override Transform FlightParent =>
        // the shifting world when there is one, else the boat's parent.
        Refs.shiftingWorld != null ? Refs.shiftingWorld : _boat.transform.parent;

    internal override Vector3 BoatPos => _model.position;

    internal override Vector3 BoatBow => _bow;

    internal override Vector3 BoatVelocity => _rb != null ? _rb.velocity : Vector3.zero;

    internal override float HalfBeam => _scan.HalfBeam;

    internal override bool PlayerAboard =>
        GalroLinPlugin.BoatOf(GameState.currentBoat) == _boat
        && Refs.observerMirror != null;

    internal override Vector3 PlayerFeet
    {
        get
        {
            CharacterController controller = Refs.charController;
            if (controller == null || _boat.walkCol == null)
                return Refs.observerMirror != null
                    ? Refs.observerMirror.transform.position + Vector3.down * 1.5f
                    : _model.position;

            // The capsule bottom is its centre less half its height, scaled by the controller's
            // world y scale.
            Vector3 feet = controller.transform.TransformPoint(controller.center) -
                           Vector3.up * (controller.height * 0.5f * controller.transform.lossyScale.y);
            // The feet are taken into walkCol's local frame and then placed on the boat model, so
            // the point sits on the hull she perches on.
            return _model.TransformPoint(_boat.walkCol.InverseTransformPoint(feet));
        }
    }

    internal BirdPerch NearYou() => _scan.NearYou(_model.InverseTransformPoint(PlayerFeet));

    internal override float LookDownWithin => K.LookDownWithin.Value;

    internal override bool LandNear =>
        K.Tamed && (K.ForceLand || _landDist <= K.LandWithin.Value * BirdKeeper.SeaMile);

    // once tamed, land hidden by the weather
    internal override bool HiddenLand => K.Tamed && _hidden;

    // once tamed the booby stays awake while you are near her
    internal override bool StayAwake => !K.Tamed || CloseToYou(6f);

    // she begs when you stand close holding fish or meat
    internal override bool Begging =>
        CloseToYou(3.5f) && K.HoldingFishOrMeat();

    internal override void Snacked() { K.Snacked(); }

    private bool CloseToYou(float meters) =>
        PlayerAboard && Bird != null && Vector3.Distance(PlayerFeet, Bird.Root.position) <= meters;

    internal override Vector3 LandBearing => _bearing;

    /// A storm strong enough to drive her to shelter, if the player lets
    /// her react to the weather.
    internal override bool Severe
    {
        get
        {
            // ForceStorm applies even when reacting to the weather is turned off.
            if (K.ForceStorm) return true;

            GalroLinPlugin plugin = GalroLinPlugin.Instance;
            return plugin != null && plugin.ReactToWeather.Value && WeatherName == "storm" &&
                   WeatherLerp >= plugin.StormStrength.Value;
        }
    }

    /// the game's local time before six or after twenty.
    internal override bool Night
    {
        get
        {
            try
            {
                float time = Sun.sun != null ? Sun.sun.localTime : 12f;
                // A missing sun reads as noon, so not night. Any failure also counts as day.
                return time < 6f || time > 20f;
            }
            catch (Exception) { return false; }
        }
    }

    internal override List<BirdPerch> Perches => _scan.All;

    /// a fixed boat-space point for her to hover at.
    internal override Vector3 HoverSpot => _model.TransformPoint(_scan.HoverLocal);

    // a different clear spot for each spell on deck
    private int _spot = 0;

    internal override void PickDeckSpot()
    {
        int n = _scan.DeckSpots.Count;
        // A random spot is kept even if no clear one turns up in 8 tries. With no deck spots, -1
        // sends DeckSpot to DeckMiddle.
        _spot = n > 0 ? UnityEngine.Random.Range(0, n) : -1;
        for (int retry = 0; retry < 8 && n > 0; retry++)
        {
            int pick = UnityEngine.Random.Range(0, n);
            if (_scan.DeckClear(_scan.DeckSpots[pick]))
            {
                _spot = pick;
                break;
            }
        }
    }

    internal override Vector3 DeckSpot =>
        _model.TransformPoint(
            _spot >= 0 && _spot < _scan.DeckSpots.Count ? _scan.DeckSpots[_spot] : _scan.DeckMiddle);

    internal override float SeaY(Vector3 p)
    {
        try { return OceanHeight.GetHeight(_sea, p); }
        catch (Exception) { return 0f; }
    }

    internal override void Play(string sound)
    {
        // _wings is made alongside _voice, so it exists past this check.
        if (_voice == null) return;

        // her wingbeats never play the same clip twice in a row.
        bool wings = sound == "beat";
        if (wings)
        {
            int pick = UnityEngine.Random.Range(1, 7);
            // Drawing 1 to 6 and bumping anything at or above the last beat gives 1 to 7 without a
            // repeat. With last 3, a draw of 3 becomes 4 and a 2 stays 2. _lastBeat starts at 0,
            // so the first beat is always 2 to 7.
            if (pick >= _lastBeat) pick++;
            _lastBeat = pick;
        }

        AudioClip clip = DogSounds.Clip(wings ? "bird_beat" + _lastBeat : sound);
        if (clip == null)
        {
            return;
        }

        // the wings carry further; the call is heard most near her.
        if (wings) _wings.PlayOneShot(clip, Mathf.Clamp(K.WingVolume.Value, 0, 100) / 100f * UnityEngine.Random.Range(0.9f, 1f));
        else _voice.PlayOneShot(clip, Mathf.Clamp(K.CallVolume.Value, 0, 100) / 100f);
    }

    internal override void Splash(Vector3 at)
    {
        // a burst of spray where she lands: a quick cone of drops thrown up
        // and falling down again.
        GameObject spray = new GameObject("GalroLin booby's splash");
        if (Refs.shiftingWorld != null) spray.transform.SetParent(Refs.shiftingWorld, true);
        spray.transform.position = at;
        spray.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // the emission cone follows the object's up axis
        ParticleSystem ps = spray.AddComponent<ParticleSystem>();
        // A freshly added system is already playing, and Unity will not take a new duration while
        // it plays, so stop and clear it first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.duration = 0.4f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 6.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
        main.gravityModifier = 1f;
        main.startColor = new Color(0.92f, 0.95f, 0.97f, 0.9f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.playOnAwake = false;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 0f;   // burst only

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 24f;
        shape.radius = 0.2f;

        // visible particles: a plain sprite material.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader != null)
        {
            Material mat = new Material(shader);
            spray.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            UnityEngine.Object.Destroy(mat, 3f);
        }

        // Emit spawns the drops at once whatever the emission settings, which is why rateOverTime
        // can stay at zero.
        ps.Emit(70);
        // The longest drop lives 1.1 s, so 3 s outlives every drop. The material is freed at the
        // same time.
        UnityEngine.Object.Destroy(spray, 3f);
    }

    /// the fish she has caught - a copy of the mesh and materials of the
    /// game's own ocean fish.
    internal override GameObject FishLook()
    {
        _fish = null;
        try
        {
            if (OceanFishes.instance != null)
                _fish = OceanFishes.instance.GetFish(_boat.transform);
        }
        catch (Exception e)
        {
            GalroLinPlugin.Log.LogWarning($"GalroLin: the bird's fish - {e.Message}");
        }
        if (_fish == null) return null;

        MeshFilter filter = _fish.GetComponent<MeshFilter>();
        MeshRenderer renderer = _fish.GetComponent<MeshRenderer>();
        if (filter == null || renderer == null) return null;

        GameObject held = new GameObject("the fish in her bill");
        held.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
        held.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        // The copy has no parent, so the fish's world scale becomes its own scale.
        held.transform.localScale = _fish.transform.lossyScale;
        return held;
    }

    /// Drop her fish on her own boat's deck - a copy of the game's ocean
    /// fish, marked as the player's own and registered to be saved.
    internal override void DropFish(Vector3 at)
    {
        // If FishLook was never called or found nothing, fetch a fish now.
        if (_fish == null)
        {
            try
            {
                if (OceanFishes.instance != null)
                    _fish = OceanFishes.instance.GetFish(_boat.transform);
            }
            catch (Exception) { }
        }
        if (_fish == null)
        {
            GalroLinPlugin.Log.LogWarning("GalroLin: the bird had no fish to drop.");
            return;
        }

        GameObject dropped = UnityEngine.Object.Instantiate(_fish,
            at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ShipItem item = dropped.GetComponent<ShipItem>();
        if (item == null)
        {
            // A copy without a ShipItem cannot be marked as the player's, so it is removed.
            UnityEngine.Object.Destroy(dropped);
            return;
        }

        item.sold = true;
        SaveablePrefab save = dropped.GetComponent<SaveablePrefab>();
        if (save != null)
        {
            save.Start();
            save.RegisterToSave();
        }

        GalroLinPlugin.Log.LogInfo($"GalroLin: the booby drops a {_fish.name} on the {_boat.name}'s deck.");
        // Cleared so the next catch fetches a fresh fish.
        _fish = null;
    }

    internal override void Note(string s) => GalroLinPlugin.Log.LogInfo($"GalroLin: {s}");
}
