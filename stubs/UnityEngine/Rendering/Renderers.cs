// Stand-in for UnityEngine's renderers (Renderer, SpriteRenderer, LineRenderer, TrailRenderer, MeshRenderer, SpriteMask): settings kept, nothing drawn.
using System;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    public class Renderer : Component
    {
        Material _sharedMaterial;
        bool _ownsMaterial;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => _sharedMaterial;
            set
            {
                _sharedMaterial = value;
                _ownsMaterial = false;
            }
        }

        /// <summary>As Unity: the first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!_ownsMaterial && _sharedMaterial != null)
                {
                    _sharedMaterial = new Material(_sharedMaterial) { name = _sharedMaterial.name + " (Instance)" };
                    _ownsMaterial = true;
                }
                return _sharedMaterial;
            }
            set
            {
                _sharedMaterial = value;
                _ownsMaterial = true;
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        Vector2 _size;

        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        /// <summary>A new sprite sets the size to the sprite's own (in units) while drawn simply; sliced and tiled keep theirs.</summary>
        public Sprite sprite
        {
            get => _sprite;
            set
            {
                _sprite = value;
                if (drawMode == SpriteDrawMode.Simple) _size = value != null ? value.rect.size / value.pixelsPerUnit : Vector2.zero;
            }
        }

        public Vector2 size { get => _size; set => _size = value; }
    }

    public sealed class LineRenderer : Renderer
    {
        // A new line renderer has Unity's two default points.
        Vector3[] _positions = { Vector3.zero, Vector3.forward };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;

        /// <summary>A trail's points come from movement over time; nothing records them here, so there are none to clear.</summary>
        public void Clear() { }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteShapeRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }
}
