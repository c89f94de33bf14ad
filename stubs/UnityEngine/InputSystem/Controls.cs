// Stand-in for Unity's Input System (UnityEngine.InputSystem.Controls): button, key and vector controls.
using UnityEngine;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
    }

    // State as of the last InputSystem.Update: held now, and whether a press/release happened since
    // the previous update (a tap inside one frame counts for both).
    public class ButtonControl : AxisControl
    {
        private int _presses, _releases;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Snapshot(bool down, int presses, int releases)
        {
            isPressed = down;
            value = down ? 1f : 0f;
            wasPressedThisFrame = presses != _presses;
            wasReleasedThisFrame = releases != _releases;
            _presses = presses;
            _releases = releases;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        public int scanCode { get; }
        internal KeyControl(Key key, int scan) { keyCode = key; scanCode = scan; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public override Vector2 ReadValue() => value;
    }
}
