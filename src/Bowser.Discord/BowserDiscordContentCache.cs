/*
 * Caches avatar textures by user key and merges duplicate downloads. A cached key answers its
 * callback at once, a key already downloading adds the callback to the pending delegate, and a new
 * key starts a texture request coroutine on the host MonoBehaviour. When the request ends, all
 * waiting callbacks run together and the pending entry is cleared.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Bowser.Discord
{
    public class BowserDiscordContentCache
    {
        private Dictionary<string, Texture2D> cache;
        /// <summary>
        /// Pending callbacks per key, combined into one multicast delegate; a null onDone is
        /// allowed.
        /// </summary>
        private Dictionary<string, OnPictureDownloaded> inFlightRequests;
        private MonoBehaviour coroutineSpinner;

        private Texture2D anonymousUserPicture;

        public delegate void OnPictureDownloaded(Texture2D picture);

        public BowserDiscordContentCache(MonoBehaviour coroutineSpinner, Texture2D anonymousUserPicture)
        {
            this.coroutineSpinner = coroutineSpinner;
            this.anonymousUserPicture = anonymousUserPicture;
            cache = new Dictionary<string, Texture2D>();
            inFlightRequests = new Dictionary<string, OnPictureDownloaded>();
        }

        public void GetAvatarPicture(string userId, string url, OnPictureDownloaded onDone)
        {
            if (cache.ContainsKey(userId))
            {
                onDone?.Invoke(cache[userId]);
                return;
            }

            if (inFlightRequests.ContainsKey(userId))
            {
                inFlightRequests[userId] += onDone;
                return;
            }

            inFlightRequests[userId] = onDone;

            if (coroutineSpinner != null)
            {
                coroutineSpinner.StartCoroutine(StartDownload(userId, url));
            }
        }

        IEnumerator StartDownload(string userId, string downloadURL)
        {
            UnityWebRequest www = UnityWebRequestTexture.GetTexture(downloadURL);
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[BowserDiscordContentCache] Failed fetching avatar picture with URL : " + downloadURL);
                // A failure hands waiters the fallback picture but caches nothing, so a later
                // request for the same key downloads again.
                inFlightRequests[userId]?.Invoke(anonymousUserPicture);
            }
            else
            {
                Texture2D content = ((DownloadHandlerTexture)www.downloadHandler).texture;
                // Copies the pixels into a new texture; Apply with both flags true builds mipmaps
                // and makes the copy no longer CPU-readable.
                Texture2D readableCopy = new Texture2D(content.width, content.height);
                readableCopy.SetPixels(content.GetPixels());
                readableCopy.Apply(true, true);
                cache.Add(userId, readableCopy);
                inFlightRequests[userId]?.Invoke(readableCopy);
            }

            // Removed after the callbacks run, so the next request either hits the cache or starts
            // a new download.
            inFlightRequests.Remove(userId);
        }
    }
}
