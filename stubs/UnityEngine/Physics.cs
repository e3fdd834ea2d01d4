// Stand-in for the game engine's physics (Collider, BoxCollider, SphereCollider, Rigidbody, Physics, LayerMask; UnityEngine); not the engine, just enough for the plug-ins to run.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal override bool IsEnabled => enabled;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.one * 0.1f);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public override Bounds bounds => new Bounds(transform.position, Vector3.one * (2f * radius * transform.lossyScale.x));
    }

    public class Rigidbody : Component
    {
    }

    public struct LayerMask
    {
        static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 },
        };

        // Names not yet known get the next free layer from 8 up, so game stand-ins and plug-ins agree.
        public static int NameToLayer(string layerName)
        {
            lock (s_layers)
            {
                if (!s_layers.TryGetValue(layerName, out int l))
                {
                    l = 8;
                    while (s_layers.ContainsValue(l)) l++;
                    // Unity never adds layers and returns -1 for any undefined name; here -1 comes
                    // only once layers 8 to 31 are all taken.
                    if (l > 31) return -1;
                    s_layers[layerName] = l;
                }
                return l;
            }
        }

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Tests only each collider's bounds box and ignores queryTriggerInteraction; Unity tests
        /// the real collider shape and honours the trigger setting.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> r = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.bounds.SqrDistance(position) <= radius * radius) r.Add(c);
            }
            return r.ToArray();
        }
    }
}
