// Stand-in for UnityEngine.Sprite: a rectangle of a texture with its pivot, pixels per unit and physics outlines.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public sealed class Sprite : Object
    {
        List<Vector2[]> _physicsShapes = new List<Vector2[]>();

        Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);

        /// <summary>
        /// <paramref name="pivot"/> is normalized to the rectangle. With <paramref name="generateFallbackPhysicsShape"/> the sprite
        /// gets one outline: the box around its non-transparent pixels (none when every pixel is transparent).
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            var sprite = new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
            if (generateFallbackPhysicsShape) sprite.GenerateOpaqueBox();
            return sprite;
        }

        void GenerateOpaqueBox()
        {
            int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
            for (int y = (int)rect.y; y < (int)rect.yMax; y++)
            {
                for (int x = (int)rect.x; x < (int)rect.xMax; x++)
                {
                    if (texture.pixels[y * texture.width + x].a == 0) continue;
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < 0) return;
            Vector2 ToLocal(float x, float y) => new Vector2((x - rect.x - pivot.x) / pixelsPerUnit, (y - rect.y - pivot.y) / pixelsPerUnit);
            _physicsShapes.Add(new[] { ToLocal(minX, minY), ToLocal(maxX + 1, minY), ToLocal(maxX + 1, maxY + 1), ToLocal(minX, maxY + 1) });
        }

        /// <summary>The sprite's outlines, in local units (pixels from the pivot over pixels per unit).</summary>
        public void OverridePhysicsShape(IList<Vector2[]> physicsShapes)
        {
            _physicsShapes = new List<Vector2[]>();
            foreach (Vector2[] shape in physicsShapes) _physicsShapes.Add((Vector2[])shape.Clone());
        }

        public int GetPhysicsShapeCount() => _physicsShapes.Count;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            physicsShape.Clear();
            physicsShape.AddRange(_physicsShapes[shapeIdx]);
            return physicsShape.Count;
        }
    }
}
