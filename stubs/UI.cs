// Stand-in of Unity's UI package, not the maker's code: the image state that the game's scripts
// write, kept so it can be read back.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        [SerializeField] private float fill = 1f;
        public Color color = Color.white;

        /// <summary>Held within 0 to 1.</summary>
        public float fillAmount { get => fill; set => fill = Mathf.Clamp(value, 0f, 1f); }
    }
}
