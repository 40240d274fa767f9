// Stand-in for the Unity engine's 2D physics (UnityEngine): circle and box colliders tested in world units,
// OverlapPoint by layer, and a few rigidbody motions (velocity, gravity, impulses). Not Box2D: no contacts.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    [Flags]
    public enum RigidbodyConstraints2D { None = 0, FreezeRotation = 4 }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        /// <summary>
        /// The offset here, and the radius and size in the subclasses, stay in world units, without
        /// the transform's scale that Unity applies to them.
        /// </summary>
        internal Vector2 center => (Vector2)transform.position + offset;
        internal virtual Vector2 halfExtents => Vector2.zero;
        internal virtual bool Contains(Vector2 point) => false;

        internal bool Overlaps(Collider2D other)
        {
            if (this is CircleCollider2D a && other is CircleCollider2D b)
                return Vector2.Distance(a.center, b.center) < a.radius + b.radius;
            if (this is CircleCollider2D circle) return circle.Touches((BoxCollider2D)other);
            if (other is CircleCollider2D circle2) return circle2.Touches((BoxCollider2D)this);
            Vector2 d = center - other.center, e = halfExtents + other.halfExtents;
            return Math.Abs(d.x) < e.x && Math.Abs(d.y) < e.y;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal override Vector2 halfExtents => new Vector2(radius, radius);
        internal override bool Contains(Vector2 point) => Vector2.Distance(point, center) <= radius;

        internal bool Touches(BoxCollider2D box)
        {
            Vector2 c = center, b = box.center, h = box.halfExtents;
            var nearest = new Vector2(Math.Clamp(c.x, b.x - h.x, b.x + h.x), Math.Clamp(c.y, b.y - h.y, b.y + h.y));
            return Vector2.Distance(nearest, c) < radius;
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1, 1);

        internal override Vector2 halfExtents => size / 2;
        internal override bool Contains(Vector2 point)
            => Math.Abs(point.x - center.x) <= size.x / 2 && Math.Abs(point.y - center.y) <= size.y / 2;
    }

    public sealed class Rigidbody2D : Component
    {
        public Vector2 velocity;
        public float gravityScale = 1;
        public float mass = 1;
        public RigidbodyConstraints2D constraints;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
            => velocity += force * (mode == ForceMode2D.Impulse ? 1 : Time.deltaTime) / mass;

        internal void Step(float dt)
        {
            // Gravity is a fixed 9.81 downward times gravityScale, and no collider stops or pushes
            // the body, as Unity's solver would.
            velocity += new Vector2(0, -9.81f) * gravityScale * dt;
            transform.position += (Vector3)(velocity * dt);
        }
    }

    public static class Physics2D
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        // The first enabled collider on an active object, on a layer of the mask, that holds the point.
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers)
            => Engine.colliders.FirstOrDefault(c => c && c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && c.Contains(point));
    }
}
