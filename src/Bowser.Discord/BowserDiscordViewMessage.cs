/*
 * Displays one chat message as a UI row and computes its own height. Setup and RefreshContent
 * write the header and body text and size the content rect from TextMesh Pro line heights. The
 * list calls MergeWithPrevious on every row in order; it hides the avatar and header when the row
 * above has the same header, then sizes the row root. The avatar comes from the shared cache keyed
 * by the header text, so rows with equal headers share one texture.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bowser.Discord
{
    public class BowserDiscordViewMessage : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text label;
        [SerializeField]
        private TMP_Text usernameAndTimeStamp;
        [SerializeField]
        private RectTransform contentTransform;
        [SerializeField]
        private RawImage avatarPicture;
        [SerializeField]
        private GameObject avatarPictureRoot;
        [SerializeField]
        private GameObject contentRoot;
        [SerializeField]
        public RectTransform rootTransform;

        private BowserDiscordContentCache contentCache;
        private BowserDiscord.CustomDiscordMessage message;
        private string formattedContent;
        private bool mergedWithPrevious;
        private Texture2D avatarProfilePicture;

        public void Setup(BowserDiscordContentCache contentCache, BowserDiscord.CustomDiscordMessage message)
        {
            this.contentCache = contentCache;
            this.message = message;
            formattedContent = message.htmlContent;
            FetchAvatarPicture();
            ApplyFormattedContent();
        }

        /// <summary>
        /// A null argument reapplies the stored message.
        /// </summary>
        public void RefreshContent(BowserDiscord.CustomDiscordMessage newMessage = null)
        {
            message = newMessage ?? message;
            formattedContent = message.htmlContent;
            ApplyFormattedContent();
            RecalculateLayout();
        }

        private void ApplyFormattedContent()
        {
            usernameAndTimeStamp.text = message.htmlHeader + " - " + message.timestamp;

            label.text = formattedContent;
            Vector2 size = contentTransform.sizeDelta;
            size.y = 0.0f;
            // The content height is the sum of the line heights; three 20-unit lines give 60.
            TMP_TextInfo textInfo = label.GetTextInfo(formattedContent);
            int lineCount = textInfo.lineCount;
            for (int i = 0; i < lineCount; i += 1)
            {
                size.y += textInfo.lineInfo[i].lineHeight;
            }
            contentTransform.sizeDelta = size;
        }

        public BowserDiscord.CustomDiscordMessage GetDiscordMessage()
        {
            return message;
        }

        /// <summary>
        /// Row height is the content height plus 40 units for the avatar and header, unless merged;
        /// 60 units of content give 100 unmerged or 60 merged.
        /// </summary>
        private void RecalculateLayout()
        {
            float additionalHeight = 0.0f;
            if (!mergedWithPrevious)
            {
                additionalHeight = 40.0f;
            }
            Vector2 size = rootTransform.sizeDelta;
            size.y = contentTransform.sizeDelta.y + additionalHeight;
            rootTransform.sizeDelta = size;
        }

        public void MergeWithPrevious(BowserDiscord.CustomDiscordMessage previousMessage)
        {
            mergedWithPrevious = false;
            if (previousMessage != null)
            {
                mergedWithPrevious = previousMessage.htmlHeader == message.htmlHeader;
            }

            avatarPictureRoot.SetActive(!mergedWithPrevious);
            usernameAndTimeStamp.gameObject.SetActive(!mergedWithPrevious);
            RecalculateLayout();
        }

        private void FetchAvatarPicture()
        {
            // The callback runs at once on a cache hit, or later when the download ends; Unity's
            // null check on avatarPicture also treats a destroyed component as null.
            contentCache.GetAvatarPicture(message.htmlHeader, message.avatarUrl, (profilePicture) =>
            {
                avatarProfilePicture = profilePicture;
                if (avatarPicture != null)
                {
                    avatarPicture.texture = avatarProfilePicture;
                }
            });
        }

        /// <summary>
        /// The avatar stays hidden for merged rows even when rendering is enabled; the header label
        /// is not touched here.
        /// </summary>
        public void SetMessageRenderingEnabled(bool enabled)
        {
            avatarPictureRoot.SetActive(enabled && !mergedWithPrevious);
            contentRoot.SetActive(enabled);
        }
    }
}
