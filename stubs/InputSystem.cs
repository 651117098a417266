// Stand-in of Unity's Input System package, not the maker's code: action values, the player
// input manager that instantiates a player for each joining device, and a keyboard whose keys the
// host presses.
namespace UnityEngine.InputSystem
{
    public class InputValue
    {
        private readonly object value;
        public InputValue(object value) { this.value = value; }
        public T Get<T>() => (T)value;
    }

    public class PlayerInputManager : Behaviour
    {
        public GameObject playerPrefab;
        public int maxPlayerCount = 4;
        public bool joiningEnabled { get; private set; }
        public int playerCount { get; private set; }

        public void EnableJoining() => joiningEnabled = true;
        public void DisableJoining() => joiningEnabled = false;

        /// <summary>A new device joins: gives its player object, or null while joining is off or all seats are taken.</summary>
        public GameObject JoinPlayer()
        {
            if (!joiningEnabled || playerCount >= maxPlayerCount) { return null; }
            playerCount++;
            return Object.Instantiate(playerPrefab, playerPrefab.transform.position, playerPrefab.transform.rotation, null);
        }
    }

    public class KeyControl
    {
        public bool isPressed { get; set; }
        public bool IsPressed() => isPressed;
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();
        public KeyControl wKey { get; } = new KeyControl();
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl sKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
    }
}
