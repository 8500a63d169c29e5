// Stand-in for Unity's UnityEngine.UI: the chat panel's scroller and avatar image.
namespace UnityEngine.UI
{
    public class ScrollRect : Component
    {
        public float verticalNormalizedPosition = 1.0f;
        public float horizontalNormalizedPosition;
    }

    public class RawImage : Component
    {
        public Texture2D texture;
    }
}
