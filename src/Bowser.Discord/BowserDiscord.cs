/*
 * Mirrors a stream of chat messages from a WebSocket feed into a scrolling Unity UI list, and
 * uploads pictures over HTTP. The constructor starts a reconnecting receive loop. That loop
 * authenticates, resumes from the last seen update marker, and hands each parsed message to a
 * dispatcher that creates, updates or deletes view objects under messagesRoot. After each change
 * the list is re-merged, resized and scrolled to the bottom, and messages far above the viewport
 * are hidden. Uploads and avatar downloads run as coroutines on the data MonoBehaviour, and Stop
 * halts those coroutines and cancels the socket loop.
 */
using UnityEngine;
using UnityEngine.Networking;

using System;
using System.Text;
using System.Net.WebSockets;
using System.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fidelity.Authentication;

namespace Bowser.Discord
{
    /// <summary>
    /// Values returned by GetUploadStatus; an upload goes from FailUnknown (form being built or
    /// auth pending) to InProgress once the request is sent, then to Success or FailUnknown.
    /// </summary>
    public enum UploadStatus
    {
        InProgress,
        Success,
        FailUnknown,
    }

    public class BowserDiscord
    {
        /// <summary>
        /// Shape that JsonUtility fills from each socket message; timestamp arrives as Unix
        /// milliseconds text and is rewritten into a local display string, and an empty htmlContent
        /// on a known id marks a deletion.
        /// </summary>
        public class CustomDiscordMessage
        {
            public string id;
            public string htmlContent;
            public string htmlHeader;
            public string timestamp;
            public string avatarUrl;
            public string updatedAt;

            public override string ToString()
            {
                return $"<CustomDiscordMessage id={id} htmlContent={htmlContent} htmlHeader={htmlHeader} timestamp={timestamp} avatarUrl={avatarUrl} updatedAt={updatedAt}>";
            }
        }

        private BowserDiscordData data;
        private BowserDiscordContentCache contentCache;
        /// <summary>
        /// Resume cursor sent in the handshake; starts at "0" and takes each handled message's
        /// updatedAt, so a reconnect sends the last value seen.
        /// </summary>
        private string latestSeenMessage = "0";
        /// <summary>
        /// View objects keyed by message id; the dispatcher chooses create, update or delete by
        /// membership here.
        /// </summary>
        private Dictionary<string, BowserDiscordViewMessage> viewMessages;
        private MonoBehaviour coroutineSpinner;

        private UploadStatus uploadStatus;
        private ClientWebSocket webSocket;
        private AuthenticationService authenticationService;
        private readonly IBackoffStrategy backoffStrategy;
        private CancellationTokenSource cancellationTokenSource;

        private string pictureUploadUrl;
        private string webSocketUrl;

        public BowserDiscord(BowserDiscordData data,
            Camera mainCamera,
            AuthenticationService authenticationService,
            IBackoffStrategy backoffStrategy,
            string pictureUploadUrl,
            string webSocketUrl
            )
        {
            // BowserDiscordData is a MonoBehaviour, so the same object hosts every coroutine, both
            // uploads and avatar downloads.
            this.coroutineSpinner = data;
            this.data = data;
            data.mainCanvas.worldCamera = mainCamera;
            // This is what GetUploadStatus reports before any upload has run.
            this.uploadStatus = UploadStatus.Success;

            contentCache = new BowserDiscordContentCache(coroutineSpinner, data.anonymousUserPicture);
            viewMessages = new Dictionary<string, BowserDiscordViewMessage>();

            this.authenticationService = authenticationService;
            this.backoffStrategy = backoffStrategy;

            this.pictureUploadUrl = pictureUploadUrl;
            this.webSocketUrl = webSocketUrl;

            // SetupWebSocket is async void, so the constructor returns at once while the loop
            // keeps running.
            SetupWebSocket();
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless the LOG_ENABLED symbol is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("LOG_ENABLED")]
        private void Log(string message)
        {
            Debug.Log("[BowserDiscord] " + message);
        }

        /// <summary>
        /// Outer reconnect loop: any failure of a connection attempt is logged and retried after a
        /// backoff, including a peer close thrown by ReceiveAsync. Only cancellation ends the loop.
        /// Being async void, its completion cannot be observed, so every exception has to be
        /// handled here.
        /// </summary>
        private async void SetupWebSocket()
        {
            // Each call makes a fresh source, and Stop cancels whichever source the field holds.
            cancellationTokenSource = new CancellationTokenSource();

            int connectErrorCount = 0;

            // When an error occurs, wait a small period of time to avoid hot looping and then restarting the loop.
            while (true)
            {
                try
                {
                    // Checked before every attempt, so a Stop during a backoff delay ends the loop
                    // on the next pass instead of reconnecting.
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                    Debug.Log("[BowserDiscord] Starting WebSocket loop...");
                    await _SetupWebSocket();
                }
                catch (OperationCanceledException)
                {
                    Debug.Log("[BowserDiscord] Token was cancelled. Shutting down...");
                    break; // Stop the loop
                }
                catch (Exception ex)
                {
                    connectErrorCount++;
                    // The strategy gets the running number of failed attempts and returns the
                    // delay in milliseconds.
                    var backoff = backoffStrategy.GetRetryBackoff(connectErrorCount);
                    Debug.LogError($"[BowserDiscord] _SetupWebSocket failed: {ex}. Waiting {backoff}ms until next attempt");
                    await Task.Delay(backoff);
                }
            }
        }

        /// <summary>
        /// One connection: connect, send the handshake, then read messages until the socket leaves
        /// the Open state or a receive throws.
        /// </summary>
        private async Task _SetupWebSocket()
        {
            webSocket = new ClientWebSocket();

            await webSocket.ConnectAsync(new Uri(webSocketUrl), cancellationTokenSource.Token);

            var authenticationData = await authenticationService.GetAuthenticationData();

            // Handshake is the resume cursor, a space, then the token; on the first connect the
            // cursor part is "0".
            string initMessage = latestSeenMessage + " " + authenticationData.token;
            await SendAsync(initMessage);

            while (webSocket.State == WebSocketState.Open)
            {
                var message = await ReceiveAsync();

                // Null means the message was not valid JSON and is skipped; messages that arrive
                // after Stop are dropped so no UI is built during shutdown.
                if (message != null && !cancellationTokenSource.IsCancellationRequested)
                {
                    // Converts Unix milliseconds to local time in the current culture's "g" format
                    // (short date plus short time). A non-numeric value makes long.Parse throw,
                    // which ends this connection and triggers a reconnect.
                    message.timestamp = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(message.timestamp)).ToLocalTime().ToString("g");
                    OnDiscordMessageArrived(message);
                    // The cursor moves only after the message is applied, so a failure while
                    // handling it resends the previous cursor on reconnect.
                    latestSeenMessage = message.updatedAt;
                }
            }
        }

        private async Task SendAsync(string message)
        {
            var messageBytes = Encoding.UTF8.GetBytes(message);
            await SendAsync(messageBytes);
        }

        private async Task SendAsync(byte[] message)
        {
            // Sends the whole payload as one final text frame.
            await webSocket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Text, true, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Gathers one logical message from as many 4096-byte reads as it takes into a memory
        /// stream, then parses it. Returns null when JsonUtility rejects the text.
        /// </summary>
        private async Task<CustomDiscordMessage> ReceiveAsync()
        {
            string jsonString;

            WebSocketReceiveResult result;
            using (var ms = new MemoryStream())
            {
                do
                {
                    ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[4096]);
                    result = await webSocket.ReceiveAsync(buffer, cancellationTokenSource.Token);
                    // A close frame becomes an exception so the outer loop reconnects with
                    // backoff.
                    if (result.CloseStatus.HasValue)
                    {
                        throw new Exception($"[BowserDiscord] Peer closed connection: {result.CloseStatusDescription}. Check authentication credentials");
                    }
                    // Only the first result.Count bytes of the buffer hold data.
                    ms.Write(buffer.Array, buffer.Offset, result.Count);
                }
                while (!result.EndOfMessage);

                jsonString = Encoding.UTF8.GetString(ms.ToArray());
            }

            CustomDiscordMessage discordMessage;
            try
            {
                discordMessage = JsonUtility.FromJson<CustomDiscordMessage>(jsonString);
            }
            catch (ArgumentException ex)
            {
                // Logged and swallowed so one bad message does not drop the connection.
                Debug.LogError($"[BowserDiscord] Failed to parse JSON string: {jsonString}" + "\n" + $"Original error: {ex}");
                return null;
            }

            return discordMessage;
        }

        /// <summary>
        /// Stops every coroutine on the host, uploads and avatar downloads alike. It also cancels
        /// the token, which aborts pending connect, send and receive calls and ends the reconnect
        /// loop.
        /// </summary>
        public void Stop()
        {
            if (coroutineSpinner != null)
            {
                coroutineSpinner.StopAllCoroutines();
            }
            
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Starts the upload and returns at once; poll GetUploadStatus for the outcome.
        /// </summary>
        public void UploadPicture(Texture2D picture, string userName, string uploadMessage, bool uploadToPublicChannel)
        {
            coroutineSpinner.StartCoroutine(UploadPictureCoroutine(picture, userName, uploadMessage, uploadToPublicChannel));
        }

        public UploadStatus GetUploadStatus()
        {
            return uploadStatus;
        }

        /// <summary>
        /// Builds a multipart form, then waits for auth data by checking the task each frame, since
        /// a coroutine cannot await. It then sends the request with the token as the Authorization
        /// header.
        /// </summary>
        IEnumerator UploadPictureCoroutine(Texture2D picture, string userName, string uploadMessage, bool uploadToPublicChannel)
        {
            // The status stays FailUnknown while the form is built and auth is awaited, so pollers
            // never read this phase as success.
            uploadStatus = UploadStatus.FailUnknown;

            // Replaces every {{USERNAME}} placeholder; "Photo by {{USERNAME}}" with userName
            // "player1" becomes "Photo by player1".
            string comment = uploadMessage.Replace("{{USERNAME}}", userName);

            List<IMultipartFormSection> formData = new List<IMultipartFormSection>();
            formData.Add(new MultipartFormDataSection("message", comment));
            byte[] pngData = picture.EncodeToPNG();
            formData.Add(new MultipartFormFileSection("file", pngData, "photo.png", "image/png"));
            // bool.ToString gives "True" or "False".
            formData.Add(new MultipartFormDataSection("upload_public", uploadToPublicChannel.ToString()));
            UnityWebRequest www = UnityWebRequest.Post(pictureUploadUrl, formData);

            var getAuthTask = authenticationService.GetAuthenticationData();
            while (!getAuthTask.IsCompleted)
            {
                yield return null;
            }

            // A faulted or cancelled auth task gives no token, so the request is never sent.
            if (getAuthTask.IsCompletedSuccessfully)
            {
                var authenticationData = getAuthTask.Result;
                www.SetRequestHeader("Authorization", authenticationData.token);
                www.SendWebRequest();

                uploadStatus = UploadStatus.InProgress;
                while (!www.isDone)
                {
                    yield return null;
                }

                // Set to Success first and downgraded below when the request reports an error
                // string.
                uploadStatus = UploadStatus.Success;

                if (!string.IsNullOrEmpty(www.error))
                {
                    uploadStatus = UploadStatus.FailUnknown;
                    Debug.Log("error=" + www.error);
                    Debug.Log("response code=" + www.responseCode);
                    Debug.Log("result=" + www.downloadHandler.text);
                }
            }
            else
            {
                Debug.LogWarning("No authentication data found, will not allow image upload");
                uploadStatus = UploadStatus.FailUnknown;
            }
        }

        /// <summary>
        /// An id not yet seen is always a creation, even with empty content; a known id with empty
        /// content is a deletion; anything else updates in place.
        /// </summary>
        private void OnDiscordMessageArrived(CustomDiscordMessage message)
        {
            if (!viewMessages.ContainsKey(message.id))
            {
                OnMessageCreated(message);
                return;
            }
            
            if (string.IsNullOrEmpty(message.htmlContent))
            {
                OnMessageDeleted(message);
                return;
            }

            OnMessageUpdated(message);
        }

        /// <summary>
        /// Order matters. Trimming comes before remerging so merge flags are computed on the final
        /// child list, and remerging recalculates child heights before ResizeMessagesRoot sums
        /// them. Scrolling runs last because its visibility pass reads the final heights.
        /// </summary>
        private void OnMessageCreated(CustomDiscordMessage message)
        {
            AddMessage(message);
            TrimNumberOfMessages();
            Remerge();
            ResizeMessagesRoot();
            ScrollToBottom();
        }

        private void OnMessageUpdated(CustomDiscordMessage message)
        {
            if (!viewMessages.ContainsKey(message.id))
            {
                return;
            }

            viewMessages[message.id].RefreshContent(message);
            ResizeMessagesRoot();
            ScrollToBottom();
        }

        private void OnMessageDeleted(CustomDiscordMessage message)
        {
            RemoveMessage(message.id);
            Remerge();
            ResizeMessagesRoot();
            ScrollToBottom();
        }

        private void AddMessage(CustomDiscordMessage message)
        {
            // Stops the socket loop from instantiating objects when the editor has left play mode.
            if (Application.isEditor && !Application.isPlaying)
            {
                Debug.LogError("[BowserDiscord] Trying to create a new BowserDiscordMessage but this is the editor outside of play mode, the thread should not be alive anymore!");
                return;
            }

            // New messages become the last child of messagesRoot, so child order is arrival order
            // and index 0 is the oldest.
            BowserDiscordViewMessage newMessage = UnityEngine.Object.Instantiate(data.messagePrefab, data.messagesRoot);
            viewMessages[message.id] = newMessage;
            newMessage.Setup(contentCache, message);
        }

        private void RemoveMessage(string messageId)
        {
            if (!viewMessages.ContainsKey(messageId))
            {
                return;
            }

            // Detaching first removes the child from messagesRoot at once. Destroy only takes
            // effect at the end of the frame, so without detaching, the child-count loops that
            // follow would still see the removed message.
            var gameObject = viewMessages[messageId].gameObject;
            gameObject.GetComponent<RectTransform>().SetParent(null);
            UnityEngine.Object.Destroy(gameObject);
            viewMessages.Remove(messageId);
        }

        /// <summary>
        /// Walks the children in order and lets each one decide whether to merge with the one
        /// above; the first is given null and so stays unmerged. With fewer than two children
        /// nothing is recalculated.
        /// </summary>
        private void Remerge()
        {
            int childCount = data.messagesRoot.childCount;
            if (childCount < 2)
            {
                return;
            }

            data.messagesRoot.GetChild(0).GetComponent<BowserDiscordViewMessage>().MergeWithPrevious(null);
            for (int i = 1; i < childCount; i += 1)
            {
                var previousMessage = data.messagesRoot.GetChild(i - 1).GetComponent<BowserDiscordViewMessage>().GetDiscordMessage();
                data.messagesRoot.GetChild(i).GetComponent<BowserDiscordViewMessage>().MergeWithPrevious(previousMessage);
            }
        }

        private void ScrollToBottom()
        {
            // In a ScrollRect, vertical 0 is the bottom, where the newest message sits, and
            // horizontal 0 is the left edge.
            data.rootScroller.verticalNormalizedPosition = 0.0f;
            data.rootScroller.horizontalNormalizedPosition = 0.0f;
            DisableMaskedMessages();
        }

        /// <summary>
        /// Walks from the newest message upward, summing heights, and a message renders only while
        /// the height below it is under renderCutoffHeight. With a cutoff of 900 and 400-unit
        /// messages, the bottom three (0, 400 and 800 below them) render and the fourth (1200) does
        /// not.
        /// </summary>
        private void DisableMaskedMessages()
        {
            int childCount = data.messagesRoot.childCount;
            float height = 0;
            for (int i = childCount - 1; i >= 0; i -= 1)
            {
                BowserDiscordViewMessage viewMessage = data.messagesRoot.GetChild(i).GetComponent<BowserDiscordViewMessage>();
                viewMessage.SetMessageRenderingEnabled(data.renderCutoffHeight > height);
                height += viewMessage.rootTransform.rect.height;
            }
        }

        /// <summary>
        /// Sets the container height to the sum of its child heights so the scroll range matches
        /// the content; children of 60, 40 and 100 give 200. The width is kept.
        /// </summary>
        private void ResizeMessagesRoot()
        {
            int childCount = data.messagesRoot.childCount;
            Vector2 size = data.messagesRoot.sizeDelta;
            size.y = 0.0f;
            for (int i = 0; i < childCount; i += 1)
            {
                size.y += data.messagesRoot.GetChild(i).GetComponent<RectTransform>().sizeDelta.y;
            }
            data.messagesRoot.sizeDelta = size;
        }

        /// <summary>
        /// Removes childCount minus maxMessages messages, taken from the front of the list. With 21
        /// children and a maximum of 20, one is removed; at or under the maximum the loop runs zero
        /// times.
        /// </summary>
        private void TrimNumberOfMessages()
        {
            int childCount = data.messagesRoot.childCount;
            int messagesToRemove = childCount - data.maxMessages;
            for (int i = 0; i < messagesToRemove; i += 1)
            {
                var viewMessage = data.messagesRoot.GetChild(i).GetComponent<BowserDiscordViewMessage>();
                RemoveMessage(viewMessage.GetDiscordMessage().id);
            }
        }

        /// <summary>
        /// Starts another receive loop alongside any running one and replaces the token source.
        /// </summary>
        public void DebugSetupWebSocket()
        {
            SetupWebSocket();
        }
    }
}
