// Stand-in for Sailwind's save: SaveableObject, SaveablePrefab and SaveLoadManager (the save slot, with the mods' data).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// An object of the scene kept in the save by its number (boats, houses).
public class SaveableObject : MonoBehaviour
{
    internal static readonly List<SaveableObject> All = new List<SaveableObject>();

    public int sceneIndex;

    private void Awake()
    {
        All.RemoveAll(o => o == null);
        All.Add(this);
    }
}

// An item made during play (not part of the scene) that the save keeps once registered.
public class SaveablePrefab : MonoBehaviour
{
    internal ShipItem item;
    internal bool registered;

    public void Start()
    {
        item = GetComponent<ShipItem>();
    }

    public void RegisterToSave()
    {
        registered = true;
        if (SaveLoadManager.instance != null && !SaveLoadManager.instance.prefabs.Contains(this))
        {
            SaveLoadManager.instance.prefabs.Add(this);
        }
    }
}

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;

    internal readonly List<SaveablePrefab> prefabs = new List<SaveablePrefab>();

    // What one save holds.
    private class SaveData
    {
        public int day;
        public float localTime;
        public int[] currency;
        public Dictionary<string, string> modData;
        public readonly Dictionary<int, Pose> objects = new Dictionary<int, Pose>();
        public readonly Dictionary<SaveablePrefab, ItemState> items = new Dictionary<SaveablePrefab, ItemState>();
    }

    private struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    private struct ItemState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float health;
        public float amount;
    }

    private SaveData _slot;     // the game saved
    private SaveData _writing;  // a save being written
    private SaveData _reading;  // a save being loaded

    public bool HasSave
    {
        get { return _slot != null; }
    }

    private void Awake()
    {
        instance = this;
    }

    public SaveableObject GetObject(int sceneIndex)
    {
        foreach (SaveableObject o in SaveableObject.All)
        {
            if (o != null && o.sceneIndex == sceneIndex)
            {
                return o;
            }
        }
        return null;
    }

    public void SaveGame()
    {
        _writing = new SaveData
        {
            day = GameState.day,
            localTime = Sun.sun != null ? Sun.sun.localTime : 0f,
            currency = PlayerGold.currency != null ? (int[])PlayerGold.currency.Clone() : null,
        };
        foreach (SaveableObject o in SaveableObject.All)
        {
            if (o != null)
            {
                _writing.objects[o.sceneIndex] = new Pose { position = o.transform.localPosition, rotation = o.transform.localRotation };
            }
        }
        prefabs.RemoveAll(p => p == null);
        foreach (SaveablePrefab p in prefabs)
        {
            ShipItem item = p.item != null ? p.item : p.GetComponent<ShipItem>();
            _writing.items[p] = new ItemState
            {
                position = p.transform.localPosition,
                rotation = p.transform.localRotation,
                health = item != null ? item.health : 0f,
                amount = item != null ? item.amount : 0f,
            };
        }
        SaveModData();
        _writing.modData = new Dictionary<string, string>(_writing.modData);  // the mods have filled it in
        // This slot is the only copy of the save and lives in memory, so it is lost on quitting,
        // unlike Sailwind, which writes the save to a file.
        _slot = _writing;
        _writing = null;
    }

    // The save takes the mod data; the mods add theirs to it here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        if (GameState.modData == null)
        {
            GameState.modData = new Dictionary<string, string>();
        }
        _writing.modData = GameState.modData;
    }

    // Loads the saved game: the clock, the gold, the objects' places, the items kept, then the mod data.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        if (_slot == null)
        {
            return;
        }
        GameState.currentlyLoading = true;
        _reading = _slot;
        GameState.day = _reading.day;
        if (Sun.sun != null)
        {
            Sun.sun.localTime = _reading.localTime;
        }
        if (_reading.currency != null)
        {
            PlayerGold.currency = (int[])_reading.currency.Clone();
        }
        foreach (SaveableObject o in SaveableObject.All)
        {
            if (o != null && _reading.objects.TryGetValue(o.sceneIndex, out Pose pose))
            {
                o.transform.localPosition = pose.position;
                o.transform.localRotation = pose.rotation;
                Rigidbody body = o.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.velocity = Vector3.zero;
                }
            }
        }
        prefabs.RemoveAll(p => p == null);
        foreach (SaveablePrefab p in prefabs.ToArray())
        {
            if (_reading.items.TryGetValue(p, out ItemState state))
            {
                p.transform.localPosition = state.position;
                p.transform.localRotation = state.rotation;
                ShipItem item = p.GetComponent<ShipItem>();
                if (item != null)
                {
                    item.health = state.health;
                    item.amount = state.amount;
                }
            }
            else
            {
                prefabs.Remove(p);  // made after that save: not in the game loaded
                Destroy(p.gameObject);
            }
        }
        LoadModData();
        _reading = null;
        GameState.currentlyLoading = false;
    }

    // The mod data comes back from the save; the mods read theirs here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        GameState.modData = new Dictionary<string, string>(_reading.modData);
    }
}
