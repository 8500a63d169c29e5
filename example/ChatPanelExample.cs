// The game's part: builds the chat panel's scene as its prefab holds it, creates BowserDiscord and runs frames.
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bowser.Discord;
using Fidelity.Authentication;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public class ChatPanelExample
    {
        /// <summary>
        /// The wait grows by 200 for each error and is capped at 5000: the third error waits 600,
        /// and the 25th and later ones wait 5000.
        /// </summary>
        public class Backoff : IBackoffStrategy
        {
            public int GetRetryBackoff(int errorCount)
            {
                return Math.Min(errorCount * 200, 5000);
            }
        }

        public static void Main(string[] args)
        {
            // The flag is only recognised as the first argument; the positional settings then
            // start after it.
            bool upload = args.Length > 0 && args[0] == "--upload";
            int first = upload ? 1 : 0;
            string[] settings = { "player-token", "http://127.0.0.1:5005/upload", "ws://127.0.0.1:5005/ws" };
            // Each positional argument replaces one setting in the order token, upload URL,
            // WebSocket URL; missing ones keep their default and extra ones are ignored.
            for (int i = 0; i < settings.Length && first + i < args.Length; i += 1)
            {
                settings[i] = args[first + i];
            }

            BowserDiscordData data = BuildScene();
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            BowserDiscord discord = new BowserDiscord(data, camera, new AuthenticationService(settings[0]), new Backoff(), settings[1], settings[2]);
            if (upload)
            {
                // A 4×4 picture has 16 pixels, each fully red with green rising from 0 to 15/16
                // across them.
                Texture2D picture = new Texture2D(4, 4);
                Color[] pixels = new Color[16];
                for (int i = 0; i < pixels.Length; i += 1)
                {
                    pixels[i] = new Color(1.0f, i / 16.0f, 0.0f, 1.0f);
                }
                picture.SetPixels(pixels);
                discord.UploadPicture(picture, "Mario", "{{USERNAME}} took a picture", true);
            }

            // Standard input is read on a pool thread until end of input only to decide when to
            // quit; the text itself is thrown away, and the main thread stays free to run frames.
            Task input = Task.Run(() => Console.In.ReadToEnd());
            string shown = "";
            while (!input.IsCompleted)
            {
                PlayerLoop.RunFrame();
                // The status is printed once: the first frame that finds it no longer InProgress
                // prints it and clears upload.
                if (upload && discord.GetUploadStatus() != UploadStatus.InProgress)
                {
                    Console.WriteLine("Upload: " + discord.GetUploadStatus());
                    upload = false;
                }
                string now = Describe(data);
                // The panel is printed only when its description changes, so idle frames print
                // nothing.
                if (now != shown)
                {
                    shown = now;
                    Console.Write(shown);
                }
                Thread.Sleep(16);
            }
            discord.Stop();
        }

        /// <summary>
        /// The message prefab is made with no parent, so it never sits under messagesRoot and
        /// Describe never lists it; its non-public fields are filled in through Field.
        /// </summary>
        public static BowserDiscordData BuildScene()
        {
            GameObject panel = new GameObject("Discord");
            BowserDiscordData data = panel.AddComponent<BowserDiscordData>();
            data.mainCanvas = panel.AddComponent<Canvas>();
            data.rootScroller = Add<ScrollRect>(panel.transform, "Scroller");
            data.messagesRoot = Add<RectTransform>(data.rootScroller.transform, "Messages");
            data.anonymousUserPicture = new Texture2D(1, 1);

            BowserDiscordViewMessage prefab = Add<BowserDiscordViewMessage>(null, "Message");
            // Avatar and Content are children of the prefab, so deactivating either one hides
            // everything under it in Describe.
            GameObject avatarRoot = Add<RectTransform>(prefab.transform, "Avatar").gameObject;
            GameObject contentRoot = Add<RectTransform>(prefab.transform, "Content").gameObject;
            TMP_Text label = Add<TMP_Text>(contentRoot.transform, "Label");
            Field("label").SetValue(prefab, label);
            Field("usernameAndTimeStamp").SetValue(prefab, Add<TMP_Text>(contentRoot.transform, "Header"));
            // contentTransform is the label's own RectTransform, which Add created for it.
            Field("contentTransform").SetValue(prefab, label.GetComponent<RectTransform>());
            Field("avatarPicture").SetValue(prefab, Add<RawImage>(avatarRoot.transform, "Picture"));
            Field("avatarPictureRoot").SetValue(prefab, avatarRoot);
            Field("contentRoot").SetValue(prefab, contentRoot);
            Field("rootTransform").SetValue(prefab, prefab.GetComponent<RectTransform>());
            data.messagePrefab = prefab;
            return data;
        }

        // One line a message under the root: the header where it is shown, the content where it renders, the avatar's size.
        public static string Describe(BowserDiscordData data)
        {
            StringBuilder shown = new StringBuilder();
            for (int i = 0; i < data.messagesRoot.childCount; i += 1)
            {
                BowserDiscordViewMessage message = data.messagesRoot.GetChild(i).GetComponent<BowserDiscordViewMessage>();
                TMP_Text header = (TMP_Text)Field("usernameAndTimeStamp").GetValue(message);
                TMP_Text label = (TMP_Text)Field("label").GetValue(message);
                RawImage avatar = (RawImage)Field("avatarPicture").GetValue(message);
                // A hidden part prints as empty, so a row with only its content shown reads " |
                // second | " and a fully hidden row reads " |  | ".
                shown.Append(header.gameObject.activeInHierarchy ? header.text : "").Append(" | ");
                shown.Append(label.gameObject.activeInHierarchy ? label.text : "").Append(" | ");
                // The avatar size is printed only when the picture is shown and has a texture, for
                // example "avatar 1x1" for the anonymous picture.
                shown.AppendLine(avatar.gameObject.activeInHierarchy && avatar.texture != null ? $"avatar {avatar.texture.width}x{avatar.texture.height}" : "");
            }
            return shown.ToString();
        }

        /// <summary>
        /// Finds an instance field of BowserDiscordViewMessage by name, public or not; an unknown
        /// name gives null, and the SetValue or GetValue call after it then throws.
        /// </summary>
        public static FieldInfo Field(string name)
        {
            return typeof(BowserDiscordViewMessage).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        /// <summary>
        /// A null parent leaves the object at the root. When T is RectTransform or Transform,
        /// GetComponent returns the RectTransform just added instead of adding a second one.
        /// </summary>
        private static T Add<T>(Transform parent, string name) where T : Component, new()
        {
            GameObject gameObject = new GameObject(name);
            gameObject.AddComponent<RectTransform>().SetParent(parent);
            return gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
        }
    }
}
