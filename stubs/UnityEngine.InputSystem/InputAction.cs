// Stand-in for Unity's Input System (UnityEngine.InputSystem): an action bound to a keyboard key is pressed while
// the machine's keyboard holds that key. The machine has no stick, so ReadValue reads the control at rest.
namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private readonly string key;
        private bool enabled;

        // "<Keyboard>/e" binds the E key.
        public InputAction(string name = null, string binding = null) => key = binding?[(binding.LastIndexOf('/') + 1)..];
        public void Enable() => enabled = true;
        public bool IsPressed() => enabled && key != null && Machine.Keys.Contains(key);
        public TValue ReadValue<TValue>() where TValue : struct => default;

        public struct CallbackContext { }
    }
}
