using UnityEngine;
using UnityEngine.UI;

namespace SonsVR
{
    /// <summary>
    /// Puts the left eye's view on the desktop window while VR has taken over the
    /// main camera.
    ///
    /// A Screen Space Overlay canvas is used so it draws over the game window; it is
    /// only ever active while VR has taken the view.
    /// </summary>
    internal static class DesktopMirror
    {
        private static GameObject _go;
        private static RawImage _image;
        private static bool _shown;

        public static void Update(VRRig rig, RenderTexture leftEye)
        {
            // The mirror is wanted only while VR has skipped the main camera, a frame exists and
            // the eye texture is set.
            bool want = rig.MainCameraSkipped && rig.HasFrame && leftEye != null;
            if (want && _go == null) Create();
            // No object exists until it is first wanted. If Create failed, _go is null again and
            // creation is retried on the next wanted frame.
            if (_go == null) return;

            if (want)
            {
                if (_image.texture != leftEye) _image.texture = leftEye;
                // Crop to the window's aspect so the image is not stretched.
                float eyeAspect = (float)leftEye.width / leftEye.height;
                // A zero window height would divide by zero, so 16:9 is assumed in that case.
                float windowAspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
                if (windowAspect >= eyeAspect)
                {
                    // The window is wider than the eye, so crop the eye's top and bottom.
                    float keep = eyeAspect / windowAspect;
                    _image.uvRect = new Rect(0f, (1f - keep) / 2f, 1f, keep);
                }
                else
                {
                    // The window is narrower than the eye, so the centre is kept and the left and
                    // right sides are cropped.
                    float keep = windowAspect / eyeAspect;
                    _image.uvRect = new Rect((1f - keep) / 2f, 0f, keep, 1f);
                }
            }
            // SetActive is called only when the wanted state changes, not every frame.
            if (want != _shown)
            {
                _go.SetActive(want);
                _shown = want;
            }
        }

        private static void Create()
        {
            try
            {
                _go = new GameObject("SonsVR_DesktopMirror");
                Object.DontDestroyOnLoad(_go);
                Canvas canvas = _go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // The very low sorting order draws the mirror beneath any other overlay canvas.
                canvas.sortingOrder = -1000;
                GameObject eye = new GameObject("Eye");
                eye.transform.SetParent(_go.transform, false);
                _image = eye.AddComponent<RawImage>();
                // The image must not catch UI raycasts, or it would block clicks on the menus
                // drawn over it.
                _image.raycastTarget = false;
                RectTransform rt = eye.GetComponent<RectTransform>();
                // The anchors and offsets stretch the image over the whole window.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                // It starts hidden. The next Update shows it, because _shown is false while want
                // is true.
                _go.SetActive(false);
                _shown = false;
                VRLog.Msg("Desktop window shows the headset view.");
            }
            catch (System.Exception e)
            {
                VRLog.Error("Desktop mirror failed: " + e.Message);
                if (_go != null) Object.Destroy(_go);
                _go = null;
            }
        }
    }
}
