using TheForest.Utils;
using UnityEngine;

namespace SonsVR;

/// The player's root object, found by its name "LocalPlayer" and cached.
internal static class Player
{
    private static GameObject _root;
    public static GameObject Root
    {
        get
        {
            // Cached once found. Unity's null check makes a destroyed root trigger a new search.
            if (_root != null) return _root;
            _root = GameObject.Find("LocalPlayer");
            return _root;
        }
    }
}
