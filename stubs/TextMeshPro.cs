// Stand-in of Unity's TextMeshPro package, not the maker's code: the text that the game's scripts
// write, kept so it can be read back.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
