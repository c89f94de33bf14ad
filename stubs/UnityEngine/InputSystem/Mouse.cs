// Stand-in for Unity's Input System (UnityEngine.InputSystem): Mouse, read from the user32 stand-in.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse : InputDevice
    {
        private int _motionX, _motionY, _wheel;

        public static Mouse current { get; } = new Mouse();

        // Engine screen pixels, y up from the bottom row.
        public Vector2Control position { get; } = new();
        // Motion and wheel (120 a click) since the previous update; y up.
        public Vector2Control delta { get; } = new();
        public Vector2Control scroll { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();

        internal override void Snapshot()
        {
            User32State.user32_mouse(out int x, out int y, out int mx, out int my, out int wheel);
            // The game window's client row 0 is the top; the engine's row 0 is the bottom.
            position.value = new Vector2(x, Screen.height - 1 - y);
            delta.value = new Vector2(mx - _motionX, _motionY - my);
            scroll.value = new Vector2(0f, wheel - _wheel);
            _motionX = mx; _motionY = my; _wheel = wheel;
            bool down = User32State.user32_button(0, out int p, out int r) != 0;
            leftButton.Snapshot(down, p, r);
            down = User32State.user32_button(1, out p, out r) != 0;
            rightButton.Snapshot(down, p, r);
        }
    }
}
