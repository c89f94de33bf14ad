// Stand-in for the Unity engine (UnityEngine): colliders (box, sphere, capsule, mesh, character controller) and their world shapes.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr ptr) : base(ptr) { }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Always computed from the shape, even for a disabled collider or an inactive object,
        /// where Unity gives an empty bounding box.
        /// </summary>
        public Bounds bounds => GetShape().Bounds();
        public Vector3 ClosestPoint(Vector3 position) => GetShape().ClosestPoint(position);

        internal bool Queryable => enabled && gameObject != null && gameObject.activeInHierarchy;
        internal Shape GetShape() => ShapeAt(transform.position, transform.rotation, transform.lossyScale);
        // World shape with the transform's pose replaced by pos/rot and lossy scale `s`.
        internal virtual Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s) => Shape.MakeBox(pos, rot, Vector3.zero);
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr ptr) : base(ptr) { }
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s)
            => Shape.MakeBox(pos + rot * Vector3.Scale(center, s), rot, Abs(Vector3.Scale(size * 0.5f, s)));
    }

    public class SphereCollider : Collider
    {
        public SphereCollider() { }
        public SphereCollider(IntPtr ptr) : base(ptr) { }
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s)
        {
            var c = pos + rot * Vector3.Scale(center, s);
            return Shape.MakeCapsule(c, c, radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }

    public class CapsuleCollider : Collider
    {
        public CapsuleCollider() { }
        public CapsuleCollider(IntPtr ptr) : base(ptr) { }
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 = X, 1 = Y, 2 = Z
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s)
            => Capsule(pos, rot, s, center, radius, height, direction);

        internal static Shape Capsule(Vector3 pos, Quaternion rot, Vector3 s, Vector3 center, float radius, float height, int dir)
        {
            var c = pos + rot * Vector3.Scale(center, s);
            Vector3 axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(dir == 0 ? s.x : dir == 2 ? s.z : s.y);
            float across = dir == 0 ? MaxAbs(s.y, s.z) : dir == 2 ? MaxAbs(s.x, s.y) : MaxAbs(s.x, s.z);
            float r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            var w = rot * axis * half;
            return Shape.MakeCapsule(c - w, c + w, r);
        }
    }

    // Acts as its mesh's bounding box.
    public class MeshCollider : Collider
    {
        public MeshCollider() { }
        public MeshCollider(IntPtr ptr) : base(ptr) { }
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s)
        {
            if (sharedMesh == null) return base.ShapeAt(pos, rot, s);
            var b = sharedMesh.bounds;
            return Shape.MakeBox(pos + rot * Vector3.Scale(b.center, s), rot, Abs(Vector3.Scale(b.extents, s)));
        }
    }

    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        public CharacterController() { }
        public CharacterController(IntPtr ptr) : base(ptr) { }
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }

        // Moves the transform by `motion` (no collision response), then checks for ground just under the capsule.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            transform.position = transform.position + motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
            var sh = GetShape();
            var bottom = sh.A.y < sh.B.y ? sh.A : sh.B;
            isGrounded = false;
            foreach (var h in Physics.RaycastAll(bottom, Vector3.down, sh.Radius + skinWidth + 0.01f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                if (h.collider != this && !h.collider.transform.IsChildOf(transform)) { isGrounded = true; break; }
            return isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }

        internal override Shape ShapeAt(Vector3 pos, Quaternion rot, Vector3 s)
            => CapsuleCollider.Capsule(pos, rot, s, center, radius, height, 1);
    }

    // A collider's world shape: an oriented box (C, R, H half extents) or a capsule (segment A-B, Radius; a sphere when A == B).
    internal struct Shape
    {
        public bool IsBox;
        public Vector3 C, H, A, B;
        public Quaternion R;
        public float Radius;

        public static Shape MakeBox(Vector3 c, Quaternion r, Vector3 half) => new Shape { IsBox = true, C = c, R = r, H = half };
        public static Shape MakeCapsule(Vector3 a, Vector3 b, float r) => new Shape { A = a, B = b, Radius = r, C = (a + b) * 0.5f, R = Quaternion.identity };

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
        }

        // Returns p itself when p is inside, like Unity.
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                var l = Quaternion.Inverse(R) * (p - C);
                l = new Vector3(Math.Clamp(l.x, -H.x, H.x), Math.Clamp(l.y, -H.y, H.y), Math.Clamp(l.z, -H.z, H.z));
                return C + R * l;
            }
            var q = OnSegment(A, B, p);
            var v = p - q;
            return v.magnitude <= Radius ? p : q + v.normalized * Radius;
        }

        public float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        public Bounds Bounds()
        {
            if (!IsBox)
            {
                var r = new Vector3(Radius, Radius, Radius);
                var min = Vector3.Min(A, B) - r;
                var max = Vector3.Max(A, B) + r;
                return new Bounds((min + max) * 0.5f, max - min);
            }
            var e = Collider.Abs(R * Vector3.right) * H.x + Collider.Abs(R * Vector3.up) * H.y + Collider.Abs(R * Vector3.forward) * H.z;
            return new Bounds(C, e * 2f);
        }

        // Smallest distance from this shape to segment p0-p1 (distance to a convex shape is convex along a segment).
        public float SegmentDistance(Vector3 p0, Vector3 p1)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.Lerp(p0, p1, m1)) > Distance(Vector3.Lerp(p0, p1, m2))) lo = m1; else hi = m2;
            }
            return Math.Min(Distance(Vector3.Lerp(p0, p1, (lo + hi) * 0.5f)), Math.Min(Distance(p0), Distance(p1)));
        }

        public bool OverlapsCapsule(Vector3 p0, Vector3 p1, float r) => SegmentDistance(p0, p1) <= r;

        public bool OverlapsBox(Shape q)
        {
            if (!IsBox) return q.SegmentDistance(A, B) <= Radius;
            Vector3[] a = Axes(), b = q.Axes();
            Vector3 d = q.C - C, ha = H, hb = q.H;
            bool Separated(Vector3 l)
            {
                if (l.sqrMagnitude < 1e-10f) return false;
                float ra = Math.Abs(Vector3.Dot(a[0], l)) * ha.x + Math.Abs(Vector3.Dot(a[1], l)) * ha.y + Math.Abs(Vector3.Dot(a[2], l)) * ha.z;
                float rb = Math.Abs(Vector3.Dot(b[0], l)) * hb.x + Math.Abs(Vector3.Dot(b[1], l)) * hb.y + Math.Abs(Vector3.Dot(b[2], l)) * hb.z;
                return Math.Abs(Vector3.Dot(d, l)) > ra + rb;
            }
            for (int i = 0; i < 3; i++)
            {
                if (Separated(a[i]) || Separated(b[i])) return false;
                for (int j = 0; j < 3; j++) if (Separated(Vector3.Cross(a[i], b[j]))) return false;
            }
            return true;
        }

        Vector3[] Axes() => new[] { R * Vector3.right, R * Vector3.up, R * Vector3.forward };

        // Entry distance along a normalized direction; no hit when the origin is inside (Unity's rule).
        public bool Raycast(Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.zero;
            if (IsBox)
            {
                var inv = Quaternion.Inverse(R);
                Vector3 lo = inv * (o - C), ld = inv * d;
                float[] po = { lo.x, lo.y, lo.z }, pd = { ld.x, ld.y, ld.z }, h = { H.x, H.y, H.z };
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
                int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(pd[i]) < 1e-9f) { if (Math.Abs(po[i]) > h[i]) return false; continue; }
                    float t1 = (-h[i] - po[i]) / pd[i], t2 = (h[i] - po[i]) / pd[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = Math.Min(tmax, t2);
                }
                if (axis < 0 || tmin > tmax || tmin < 0f) return false;
                var n = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                normal = R * (pd[axis] > 0 ? -n : n);
                t = tmin;
                return true;
            }
            if ((OnSegment(A, B, o) - o).magnitude < Radius) return false;
            float best = float.PositiveInfinity, rad = Radius;
            Sphere(A); Sphere(B);
            var ba = B - A;
            var oa = o - A;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard;
            if (baba > 1e-12f && k2 > 1e-9f)
            {
                float k1 = baba * Vector3.Dot(oa, d) - baoa * bard;
                float k0 = baba * Vector3.Dot(oa, oa) - baoa * baoa - Radius * Radius * baba;
                float disc = k1 * k1 - k2 * k0;
                if (disc >= 0f)
                {
                    float tc = (-k1 - (float)Math.Sqrt(disc)) / k2, y = baoa + tc * bard;
                    if (tc >= 0f && y >= 0f && y <= baba && tc < best) best = tc;
                }
            }
            if (float.IsPositiveInfinity(best)) return false;
            t = best;
            var hit = o + d * t;
            normal = (hit - OnSegment(A, B, hit)).normalized;
            return true;

            void Sphere(Vector3 c)
            {
                var oc = o - c;
                float b = Vector3.Dot(oc, d), disc = b * b - (Vector3.Dot(oc, oc) - rad * rad);
                if (disc < 0f) return;
                float ts = -b - (float)Math.Sqrt(disc);
                if (ts >= 0f && ts < best) best = ts;
            }
        }
    }
}
