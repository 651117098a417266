// Stand-in of the Unity engine, not the maker's code: rigidbody motion, box colliders and the
// enter events of overlapping colliders, written from what the game's scripts call. No collision
// response is modelled.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { VelocityChange }

    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float drag;
        public bool useGravity = true;
        public RigidbodyConstraints constraints;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        /// <summary>
        /// The box stays aligned to the axes and ignores the object's rotation, while Unity's
        /// bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.position, Vector3.Scale(size, transform.lossyScale));
    }

    public class Collision
    {
        public GameObject gameObject { get; }
        public Collision(GameObject gameObject) { this.gameObject = gameObject; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(Collider, Collider)> ignoredPairs = new HashSet<(Collider, Collider)>();
        private static HashSet<(Collider, Collider)> touchingPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { ignoredPairs.Add((a, b)); ignoredPairs.Add((b, a)); }
            else { ignoredPairs.Remove((a, b)); ignoredPairs.Remove((b, a)); }
        }

        internal static void Clear()
        {
            ignoredPairs.Clear();
            touchingPairs.Clear();
        }

        /// <summary>
        /// Moves the bodies (gravity, then the loss of (1 - dt x drag), then the move), then sends
        /// the enter events of the pairs that started to overlap.
        /// </summary>
        internal static void Simulate(float deltaTime)
        {
            foreach (Rigidbody body in EngineLoop.Live<Rigidbody>())
            {
                if (body.constraints == RigidbodyConstraints.FreezeAll) { continue; }
                if (body.useGravity) { body.velocity += gravity * deltaTime; }
                body.velocity *= 1f - deltaTime * body.drag;
                body.position += body.velocity * deltaTime;
            }

            var colliders = new List<Collider>();
            var bounds = new List<Bounds>();
            var hasBody = new List<bool>();
            foreach (Collider collider in EngineLoop.Live<Collider>())
            {
                if (!collider.enabled) { continue; }
                colliders.Add(collider);
                bounds.Add(collider.bounds);
                hasBody.Add(collider.GetComponent<Rigidbody>() != null);
            }
            var touching = new HashSet<(Collider, Collider)>();
            var entered = new List<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
            {
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    var pair = (colliders[i], colliders[j]);
                    if ((hasBody[i] || hasBody[j]) && !ignoredPairs.Contains(pair) && bounds[i].Intersects(bounds[j]))
                    {
                        touching.Add(pair);
                        if (!touchingPairs.Contains(pair)) { entered.Add(pair); }
                    }
                }
            }
            touchingPairs = touching;

            foreach ((Collider a, Collider b) in entered)
            {
                // An event earlier in this step may have turned one of them off.
                if (!a.enabled || !b.enabled) { continue; }
                if (a.isTrigger || b.isTrigger)
                {
                    a.gameObject.SendMessage("OnTriggerEnter", b);
                    b.gameObject.SendMessage("OnTriggerEnter", a);
                }
                else
                {
                    a.gameObject.SendMessage("OnCollisionEnter", new Collision(b.gameObject));
                    b.gameObject.SendMessage("OnCollisionEnter", new Collision(a.gameObject));
                }
            }
        }
    }
}
