/*
 * Scene references and tuning values set in the Inspector and read by BowserDiscord;
 * renderCutoffHeight uses the same units as message rect heights, and maxMessages caps the list
 * length.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bowser.Discord
{
    public class BowserDiscordData : MonoBehaviour
    {
        [Header("References")]
        public Canvas mainCanvas;
        public RectTransform messagesRoot;
        public ScrollRect rootScroller;

        [Header("Setup")]
        public BowserDiscordViewMessage messagePrefab;
        public Texture2D anonymousUserPicture;
        public float renderCutoffHeight = 900.0f;
        public int maxMessages = 20;
    }
}
