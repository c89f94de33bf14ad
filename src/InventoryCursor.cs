using System;
using Il2CppInterop.Runtime.InteropTypes;
using Sons.Inventory;
using UnityEngine;

namespace SonsVR
{
    /// <summary>
    /// Game-side inventory cursor helpers: finds the in-game inventory cursor, reports
    /// what it hovers and moves it to screen points, hand rays or world points.
    /// </summary>
    internal static class InventoryCursor
    {
        private static InventoryCursorController _ctrl;
        private static float _nextSearch;

        public static InventoryCursorController Controller
        {
            get
            {
                // A destroyed controller compares equal to null in Unity, so a new scene triggers
                // a fresh search.
                if (_ctrl != null) return _ctrl;
                // Between searches this returns null, so callers must handle a missing cursor.
                if (Time.unscaledTime < _nextSearch) return null;
                _nextSearch = Time.unscaledTime + 1f;                     // FindObjectOfType is slow-ish
                _ctrl = UnityEngine.Object.FindObjectOfType<InventoryCursorController>();
                return _ctrl;
            }
        }

        public static Transform Transform => Controller != null ? Controller._cursorTransform : null;

        public static string Hovered()
        {
            try
            {
                var c = Controller;
                // Errors come back as "? message" rather than as an exception.
                var item = c != null ? c._currentlySnappedLayoutItem : null;
                return item != null ? item.name : "-";
            }
            catch (Exception e) { return "? " + e.Message; }
        }

        /// <summary>
        /// Move the cursor to a screen position.
        /// UI cursor: straight to the screen position.
        /// World cursor: the camera ray against the cursor's plane.
        /// </summary>
        public static string MoveToScreen(Camera cam, float x, float yFromBottom)
        {
            var t = Transform;
            if (t == null || cam == null) return "no inventory cursor";

            // A RectTransform cursor lives in screen space, so x and y are pixels and z is kept.
            if (t.TryCast<RectTransform>() != null)
            {
                t.position = new Vector3(x, yFromBottom, t.position.z);
                return $"moved UI cursor to ({x:0},{yFromBottom:0})";
            }

            var ray = cam.ScreenPointToRay(new Vector3(x, yFromBottom, 0));
            // The cursor moves on the plane through its position, with its parent's up as the
            // normal.
            var up = t.parent != null ? t.parent.up : Vector3.up;
            var plane = new Plane(up, t.position);
            // Raycast fails when the ray is parallel to the plane or the plane is behind the
            // camera; the cursor then stays put.
            if (!plane.Raycast(ray, out float d)) return "ray misses cursor plane";
            t.position = ray.GetPoint(d);
            return $"moved world cursor to {t.position}";
        }

        /// <summary>
        /// Hand ray onto the cursor's own plane - true while the hand is near the world
        /// inventory, false (and no move) when it isn't, so the caller can drop a gesture.
        /// </summary>
        public static bool MoveToLaser(Vector3 origin, Vector3 dir, out Vector3 hit)
        {
            hit = default;
            var t = Transform;
            if (t == null) return false;
            var up = t.parent != null ? t.parent.up : Vector3.up;
            var plane = new Plane(up, t.position);
            // Hits more than 10 units away count as a miss.
            if (!plane.Raycast(new Ray(origin, dir), out float d) || d > 10f) return false;  // never past menu reach
            hit = origin + dir * d;
            t.position = hit;
            return true;
        }

        /// <summary>Move the cursor straight to a world point.</summary>
        public static void MoveToPoint(Vector3 onMat)
        {
            var t = Transform;
            if (t != null) t.position = onMat;
        }

        public static void MoveToWorld(Camera cam, Vector3 world)
        {
            if (cam == null) return;
            var sp = cam.WorldToScreenPoint(world);
            // Points behind the camera have z <= 0 and would project to mirrored screen
            // coordinates, so they are ignored.
            if (sp.z <= 0f) return;
            MoveToScreen(cam, sp.x, sp.y);
        }
    }
}
