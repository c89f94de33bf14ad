// Stand-in for the Unity engine (UnityEngine): Transform hierarchy and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        public Transform() { }
        public Transform(IntPtr ptr) : base(ptr) { }

        internal Vector3 lpos;
        internal Quaternion lrot = Quaternion.identity;
        internal Vector3 lscale = Vector3.one;
        internal Transform parentT;
        internal readonly List<Transform> childList = new();

        // RectTransform derives its local position from its anchors.
        internal virtual Vector3 LocalPos { get => lpos; set => lpos = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => lrot; set => lrot = value.normalized; }
        public Vector3 localScale { get => lscale; set => lscale = value; }
        public Vector3 localEulerAngles { get => lrot.eulerAngles; set => lrot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT is null ? LocalPos : parentT.TransformPoint(LocalPos);
            set => LocalPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lrot : parentT.rotation * lrot;
            set => lrot = (parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value).normalized;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentT is null ? lscale : Vector3.Scale(parentT.lossyScale, lscale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix
        {
            get { Matrix4x4 m = Matrix4x4.TRS(LocalPos, lrot, lscale); return parentT is null ? m : parentT.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        static Vector3 Div(Vector3 v, Vector3 s) => new(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public Vector3 TransformPoint(Vector3 p)
        {
            for (Transform t = this; t is not null; t = t.parentT) p = t.LocalPos + t.lrot * Vector3.Scale(t.lscale, p);
            return p;
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT is not null) p = parentT.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lrot) * (p - LocalPos), lscale);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 v)
        {
            for (Transform t = this; t is not null; t = t.parentT) v = t.lrot * Vector3.Scale(t.lscale, v);
            return v;
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (parentT is not null) v = parentT.InverseTransformVector(v);
            return Div(Quaternion.Inverse(lrot) * v, lscale);
        }

        // ---- hierarchy ----
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentT is not null) t = t.parentT; return t; } }
        public int childCount => childList.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= childList.Count) throw new IndexOutOfRangeException("Transform child out of bounds");
            return childList[index];
        }
        public IEnumerator GetEnumerator() => childList.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentT) return;
            for (Transform t = p; t is not null; t = t.parentT)
                if (t == this) { Debug.LogError("Can't make a Transform a child of itself or of its own children."); return; }
            bool wasActive = gameObject is not null && gameObject.activeInHierarchy;
            SetParentCore(p, worldPositionStays);
            if (gameObject is not null && gameObject.activeInHierarchy != wasActive) gameObject.SyncTree();
        }

        // Re-links without sending messages.
        internal void SetParentCore(Transform p, bool worldPositionStays = false)
        {
            Vector3 wp = position, ls = lossyScale; Quaternion wr = rotation;
            parentT?.childList.Remove(this);
            parentT = p is null || p.isDestroyed ? null : p;
            parentT?.childList.Add(this);
            if (!worldPositionStays) return;
            rotation = wr;
            lscale = parentT is null ? ls : Div(ls, parentT.lossyScale);
            position = wp;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t is not null; t = t.parentT) if (t == p) return true;
            return false;
        }

        // Direct children by name, a path "a/b" level by level; inactive children included.
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in cur.childList) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        /// <summary>
        /// A root always reports 0. Unity gives a root its position among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT is null ? 0 : parentT.childList.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            // Roots are left where they are. Unity reorders a root among the scene's root objects.
            if (parentT is null) return;
            parentT.childList.Remove(this);
            parentT.childList.Insert(Math.Clamp(i, 0, parentT.childList.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { rotation = rot; position = pos; }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp);
        }
        public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) lrot = (lrot * q).normalized;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) lrot = (lrot * Quaternion.AngleAxis(angle, axis)).normalized;
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }

    public class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr ptr) : base(ptr) { }

        Vector2 aMin = new(0.5f, 0.5f), aMax = new(0.5f, 0.5f), piv = new(0.5f, 0.5f), size = new(100f, 100f), anchored;
        float posZ;

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => piv; set => piv = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }

        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, piv);
            set { Vector2 d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - piv); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - piv);
            set { Vector2 d = value - offsetMax; size += d; anchored += Vector2.Scale(d, piv); }
        }

        // Size from the parent rect and anchors plus sizeDelta; origin at the pivot.
        public Rect rect
        {
            get
            {
                Vector2 s = parentT is RectTransform p ? Vector2.Scale(p.rect.size, aMax - aMin) + size : size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }

        Vector2 AnchorReference()
        {
            if (parentT is not RectTransform p) return Vector2.zero;
            Rect r = p.rect;
            Vector2 a = new(aMin.x + (aMax.x - aMin.x) * piv.x, aMin.y + (aMax.y - aMin.y) * piv.y);
            return r.min + Vector2.Scale(r.size, a);
        }
        internal override Vector3 LocalPos
        {
            get { Vector2 p = AnchorReference() + anchored; return new Vector3(p.x, p.y, posZ); }
            set { anchored = (Vector2)value - AnchorReference(); posZ = value.z; }
        }

        public void GetLocalCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        internal void CopyRect(RectTransform o) { aMin = o.aMin; aMax = o.aMax; piv = o.piv; size = o.size; anchored = o.anchored; posZ = o.posZ; }
    }
}
