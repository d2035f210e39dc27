// Stand-in for UnityEngine's Terrain, TerrainData and TerrainLayer: the splat maps (alphamaps) and the detail (grass) layers in memory.
using System;

namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
    }

    public sealed class TerrainLayer : Object
    {
    }

    public sealed class DetailPrototype
    {
    }

    // Alphamaps are [row (z), column (x), layer]; detail layers [row (z), column (x)] of plant counts.
    public sealed class TerrainData : Object
    {
        private float[,,] _alpha = new float[16, 16, 0];
        private TerrainLayer[] _layers = new TerrainLayer[0];
        private DetailPrototype[] _prototypes = new DetailPrototype[0];
        private int[][,] _details = new int[0][,];
        private int _detailResolution;

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

        // Setting it starts a new, evenly weighted map at that resolution.
        public int alphamapResolution
        {
            get => _alpha.GetLength(0);
            set
            {
                int res = Math.Max(16, value);
                _alpha = new float[res, res, _layers.Length];
                if (_layers.Length > 0)
                {
                    Fill(_alpha, 0);
                }
            }
        }

        public int alphamapLayers => _alpha.GetLength(2);

        public TerrainLayer[] terrainLayers
        {
            get => (TerrainLayer[])_layers.Clone();
            set
            {
                _layers = value != null ? (TerrainLayer[])value.Clone() : new TerrainLayer[0];
                int res = alphamapResolution;
                var alpha = new float[res, res, _layers.Length];
                for (int z = 0; z < res; z++)
                {
                    for (int x = 0; x < res; x++)
                    {
                        for (int l = 0; l < Math.Min(_layers.Length, _alpha.GetLength(2)); l++)
                        {
                            alpha[z, x, l] = _alpha[z, x, l];
                        }
                    }
                }
                if (_alpha.GetLength(2) == 0 && _layers.Length > 0)
                {
                    Fill(alpha, 0);
                }
                _alpha = alpha;
            }
        }

        private static void Fill(float[,,] alpha, int layer)
        {
            for (int z = 0; z < alpha.GetLength(0); z++)
            {
                for (int x = 0; x < alpha.GetLength(1); x++)
                {
                    alpha[z, x, layer] = 1f;
                }
            }
        }

        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var part = new float[height, width, alphamapLayers];
            for (int z = 0; z < height; z++)
            {
                for (int c = 0; c < width; c++)
                {
                    for (int l = 0; l < alphamapLayers; l++)
                    {
                        part[z, c, l] = _alpha[y + z, x + c, l];
                    }
                }
            }
            return part;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map.GetLength(2) != alphamapLayers)
            {
                throw new ArgumentException("SetAlphamaps: the map's layers do not match the terrain's.");
            }
            for (int z = 0; z < map.GetLength(0); z++)
            {
                for (int c = 0; c < map.GetLength(1); c++)
                {
                    for (int l = 0; l < alphamapLayers; l++)
                    {
                        _alpha[y + z, x + c, l] = map[z, c, l];
                    }
                }
            }
        }

        public int detailWidth => _detailResolution;
        public int detailHeight => _detailResolution;

        public DetailPrototype[] detailPrototypes
        {
            get => (DetailPrototype[])_prototypes.Clone();
            set
            {
                _prototypes = value != null ? (DetailPrototype[])value.Clone() : new DetailPrototype[0];
                SetDetailResolution(_detailResolution, 8);
            }
        }

        // A new, empty set of detail layers at that resolution.
        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            // This stub ignores resolutionPerPatch, unlike Unity, which keeps it as
            // detailResolutionPerPatch.
            _detailResolution = Math.Max(0, detailResolution);
            _details = new int[_prototypes.Length][,];
            for (int i = 0; i < _details.Length; i++)
            {
                _details[i] = new int[_detailResolution, _detailResolution];
            }
        }

        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var part = new int[height, width];
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    part[z, x] = _details[layer][yBase + z, xBase + x];
                }
            }
            return part;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            for (int z = 0; z < details.GetLength(0); z++)
            {
                for (int x = 0; x < details.GetLength(1); x++)
                {
                    _details[layer][yBase + z, xBase + x] = details[z, x];
                }
            }
        }
    }
}
