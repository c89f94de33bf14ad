/*
 * Writes a one-time text dump of the scene objects around the game camera, as a diagnostic of the
 * player rig. Tick is meant to be called every frame: it waits until the camera exists and the
 * cursor has been locked and hidden for more than five seconds of unscaled time, then calls Dump
 * once. Dump lists the camera's parent chain, then walks the camera's root tree and the root of
 * each named player object that sits outside it. Walk appends one indented line per node, with its
 * state, distance and components. The result goes to rig_dump.txt under ModPaths.DataDir, and a
 * failed write is only logged.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace SonsVR
{
    /// <summary>
    /// One-shot diagnostic: walks the camera's parent chain and the player hierarchy and
    /// writes a full tree dump (names, paths, transforms, components) to DataDir/rig_dump.txt.
    /// </summary>
    internal static class RigDump
    {
        /// <summary>
        /// Set before Dump runs, so Tick triggers at most one dump even if the file write then
        /// fails.
        /// </summary>
        private static bool _done;

        /// <summary>Writes the dump once the player has taken free control (cursor locked
        /// and hidden, 5 seconds in).</summary>
        public static void Tick(VRRig rig)
        {
            if (_done) return;
            if (rig.GameCamera == null || Cursor.lockState != CursorLockMode.Locked || Cursor.visible)
            {
                // Any frame without a camera or with a free cursor resets the timer, so the five
                // seconds must be continuous gameplay.
                _gameplaySince = -1f;
                return;
            }
            if (_gameplaySince < 0f) _gameplaySince = Time.unscaledTime;
            // Uses unscaled time so pausing or slowing the game does not stretch the wait.
            if (Time.unscaledTime - _gameplaySince > 5f) { _done = true; Dump(rig); }
        }

        public static void Dump(VRRig rig)
        {
            var cam = rig.GameCamera;
            if (cam == null) { VRLog.Msg("Rig dump: no game camera yet."); return; }

            var sb = new StringBuilder();
            sb.AppendLine("Camera parent chain:");
            for (Transform t = cam.transform; t != null; t = t.parent)
                sb.AppendLine($"  {t.name}  pos={t.position} rot={t.eulerAngles}");

            Transform camRoot = cam.transform.root;
            sb.AppendLine();
            sb.AppendLine($"Hierarchy under root '{camRoot.name}':");
            int lines = 0;
            // The node counter is passed by ref through every Walk call, including the extra roots
            // below, so the node cap applies to the whole file rather than to each tree.
            Walk(camRoot, 0, sb, cam.transform.position, ref lines);

            // Also dump any other likely player object that isn't under that root.
            foreach (var name in new[] { "LocalPlayer", "LocalPlayerRoot", "Player" })
            {
                var go = GameObject.Find(name);
                // Only roots other than the camera's root are walked again here.
                if (go == null || go.transform.root == camRoot) continue;
                sb.AppendLine();
                sb.AppendLine($"Hierarchy under '{go.transform.root.name}' (found via '{name}'):");
                Walk(go.transform.root, 0, sb, cam.transform.position, ref lines);
            }

            try
            {
                string dir = ModPaths.DataDir;
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "rig_dump.txt");
                File.WriteAllText(path, sb.ToString());
                VRLog.Msg($"Rig dump written ({lines} nodes): {path}");
            }
            catch (Exception e) { VRLog.Error("Rig dump failed: " + e.Message); }
        }

        private static void Walk(Transform t, int depth, StringBuilder sb, Vector3 camPos, ref int lines)
        {
            // The check comes before the increment, so up to 6001 nodes and depths 0 to 40 are
            // written; deeper or later nodes are silently left out.
            if (lines > 6000 || depth > 40) return;
            lines++;
            sb.Append(' ', depth * 2).Append(t.name);
            if (!t.gameObject.activeInHierarchy) sb.Append(" [inactive]");
            // Distance is measured from the camera's world position and printed with two decimals,
            // e.g. "d=0.35".
            sb.Append($"  d={Vector3.Distance(t.position, camPos):0.00}");
            // Interesting components only - skip plain Transform.
            var comps = t.GetComponents<Component>();
            // A node whose only component is its transform gets no brace list.
            if (comps != null && comps.Length > 1)
            {
                sb.Append("  {");
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    if (c == null) continue;
                    string typeName = c.GetIl2CppType().Name;
                    // An exact name match, so a RectTransform is still listed.
                    if (typeName == "Transform") continue;
                    sb.Append(typeName).Append(' ');
                }
                sb.Append('}');
            }
            sb.AppendLine();
            for (int i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), depth + 1, sb, camPos, ref lines);
        }

        /// <summary>
        /// A negative value means no continuous gameplay period is being timed.
        /// </summary>
        private static float _gameplaySince = -1f;
    }
}
