// Stand-in for UnityEngine.Tilemaps (Tilemap, TileBase, Tile), Grid and BoundsInt: the tiles of each cell kept; nothing drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct BoundsInt
    {
        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
        {
            position = new Vector3Int(xMin, yMin, zMin);
            size = new Vector3Int(sizeX, sizeY, sizeZ);
        }

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            this.position = position;
            this.size = size;
        }

        public Vector3Int position { get; set; }
        public Vector3Int size { get; set; }
        public int xMin => position.x;
        public int yMin => position.y;
        public int zMin => position.z;
        public int xMax => position.x + size.x;
        public int yMax => position.y + size.y;
        public int zMax => position.z + size.z;
    }

    public class Grid : Behaviour { }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Tilemap : Behaviour
    {
        /// <summary>
        /// Because this dictionary is [NonSerialized], copying serialized fields does not carry the
        /// tiles over, although it does copy _cellBounds. Unity's Instantiate copies a tilemap's
        /// tiles.
        /// </summary>
        [NonSerialized] Dictionary<Vector3Int, TileBase> _tiles = new Dictionary<Vector3Int, TileBase>();
        BoundsInt _cellBounds;

        /// <summary>The cells the map spans: grown by every tile set, shrunk to the used cells by CompressBounds.</summary>
        public BoundsInt cellBounds => _cellBounds;

        public TileBase GetTile(Vector3Int position) => _tiles.TryGetValue(position, out TileBase tile) ? tile : null;
        public bool HasTile(Vector3Int position) => _tiles.ContainsKey(position);

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null)
            {
                _tiles.Remove(position);
                return;
            }
            _tiles[position] = tile;
            Grow(position);
        }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            if (positionArray.Length != tileArray.Length) throw new ArgumentException("Length of positionArray does not match length of tileArray");
            for (int i = 0; i < positionArray.Length; i++) SetTile(positionArray[i], tileArray[i]);
        }

        /// <summary>The tiles of a block of cells, x varying fastest, then y, then z; empty cells are null.</summary>
        public TileBase[] GetTilesBlock(BoundsInt bounds)
        {
            var block = new TileBase[Math.Max(0, bounds.size.x) * Math.Max(0, bounds.size.y) * Math.Max(0, bounds.size.z)];
            int i = 0;
            for (int z = bounds.zMin; z < bounds.zMax; z++)
                for (int y = bounds.yMin; y < bounds.yMax; y++)
                    for (int x = bounds.xMin; x < bounds.xMax; x++)
                        block[i++] = GetTile(new Vector3Int(x, y, z));
            return block;
        }

        public void CompressBounds()
        {
            if (_tiles.Count == 0)
            {
                _cellBounds = new BoundsInt();
                return;
            }
            var cells = _tiles.Keys.ToList();
            var min = new Vector3Int(cells.Min(c => c.x), cells.Min(c => c.y), cells.Min(c => c.z));
            var max = new Vector3Int(cells.Max(c => c.x), cells.Max(c => c.y), cells.Max(c => c.z));
            _cellBounds = new BoundsInt(min, max - min + new Vector3Int(1, 1, 1));
        }

        void Grow(Vector3Int cell)
        {
            if (_cellBounds.size.x == 0 || _cellBounds.size.y == 0 || _cellBounds.size.z == 0)
            {
                _cellBounds = new BoundsInt(cell, new Vector3Int(1, 1, 1));
                return;
            }
            var min = new Vector3Int(Math.Min(_cellBounds.xMin, cell.x), Math.Min(_cellBounds.yMin, cell.y), Math.Min(_cellBounds.zMin, cell.z));
            var max = new Vector3Int(Math.Max(_cellBounds.xMax, cell.x + 1), Math.Max(_cellBounds.yMax, cell.y + 1), Math.Max(_cellBounds.zMax, cell.z + 1));
            _cellBounds = new BoundsInt(min, max - min);
        }
    }
}
