/*
 * xUnit tests that run BowserDiscord end to end against a real ChatBackend on a free loopback
 * port, using the panel from ChatPanelExample.BuildScene. Each test starts the backend, connects
 * one or more BowserDiscord instances and publishes JSON messages. It then runs frames with
 * PlayerLoop.RunFrame until ChatPanelExample.Describe gives the expected lines or a time limit
 * passes. The test class is also the IBackoffStrategy handed to every instance, so it records each
 * error count it is asked about. xUnit makes a new instance for each test, so the folder, port,
 * scene and lists start fresh, and Dispose stops every instance and the backend.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Backend;
using Bowser.Discord;
using Example;
using Fidelity.Authentication;
using StbImageSharp;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class BowserDiscordTests : IDisposable, IBackoffStrategy
    {
        /// <summary>
        /// This is the header time the tests expect: the fixed timestamp that Publish sends, in
        /// local time with the short "g" pattern, so it matches in any time zone.
        /// </summary>
        private static readonly string time = DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).ToLocalTime().ToString("g");
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly int port = FreePort();
        private readonly BowserDiscordData data = ChatPanelExample.BuildScene();
        private readonly List<BowserDiscord> discords = new List<BowserDiscord>();
        private readonly List<int> errorCounts = new List<int>();
        private ChatBackend backend;

        [Fact]
        public void FeedShowsMessagesInOrderAndMergesTheSameAuthor()
        {
            StartBackend();
            // Alice's message is published before Connect, so the first connection must still
            // deliver the backlog.
            Publish("1", "first");
            Connect();
            Expect(Line("Alice", "first"));
            // A message carrying only a numeric id must add no row and must not block the messages
            // after it.
            backend.Publish("{\"id\":4}");
            Publish("2", "second");
            Publish("3", "third", "Bob");
            // "second" continues Alice's run, so its row shows neither header nor avatar.
            Expect(Line("Alice", "first"), " | second | ", Line("Bob", "third"));
            // Each row that starts an author's run is expected to be 76 high, and the continued
            // row 36, one stub text line at font size 36, so the total is 188.
            Assert.Equal(76.0f + 36.0f + 76.0f, data.messagesRoot.sizeDelta.y);
            // A position of 0 keeps the feed scrolled to the bottom after new rows.
            Assert.Equal(0.0f, data.rootScroller.verticalNormalizedPosition);
        }

        [Fact]
        public void EditChangesOnlyThatMessagesText()
        {
            StartBackend();
            Connect();
            Publish("1", "first");
            Publish("2", "second", "Bob");
            Expect(Line("Alice", "first"), Line("Bob", "second"));
            // Publishing an id that already exists is an edit and must change only that row.
            Publish("1", "edited");
            Expect(Line("Alice", "edited"), Line("Bob", "second"));
            // Refreshing a row by hand must keep its edited text.
            data.messagesRoot.GetChild(0).GetComponent<BowserDiscordViewMessage>().RefreshContent();
            Expect(Line("Alice", "edited"), Line("Bob", "second"));
        }

        [Fact]
        public void DeleteRemovesTheMessageAndRemergesItsNeighbours()
        {
            StartBackend();
            Connect();
            Publish("1", "first");
            Publish("2", "second", "Bob");
            Publish("3", "third");
            Expect(Line("Alice", "first"), Line("Bob", "second"), Line("Alice", "third"));
            // Empty content for id 2 deletes Bob's row; the two Alice rows then become one run, so
            // "third" loses its header and avatar.
            Publish("2", "");
            Expect(Line("Alice", "first"), " | third | ");
        }

        [Fact]
        public void TrimDropsTheOldestAndCutOffStopsRenderingFarMessages()
        {
            // With room for three messages and a cutoff of 100, four messages leave three rows,
            // and only the two nearest the bottom render; the oldest kept row shows empty.
            data.maxMessages = 3;
            data.renderCutoffHeight = 100.0f;
            StartBackend();
            Connect();
            Publish("1", "first");
            Publish("2", "second", "Bob");
            Publish("3", "third", "Carol");
            Publish("4", "fourth", "Dave");
            Expect(" |  | ", Line("Carol", "third"), Line("Dave", "fourth"));
        }

        [Fact]
        public void ReconnectBacksOffWithARisingErrorCountUntilTheBackendAnswers()
        {
            // No backend is listening yet, so each connection attempt fails and GetRetryBackoff is
            // called.
            Connect();
            RunUntil(() => errorCounts.Count >= 2);
            // This backend expects a different token, so it records each connect but closes the
            // socket, and errors keep counting.
            StartBackend("other-token");
            int refused = errorCounts.Count;
            RunUntil(() => errorCounts.Count >= refused + 2);
            Assert.NotEmpty(backend.Received());
            backend.Stop();
            StartBackend();
            Publish("1", "first");
            Expect(Line("Alice", "first"));
            // The error counts are exactly 1, 2, 3 and so on, rising without a reset across
            // refused and unanswered attempts.
            Assert.Equal(Enumerable.Range(1, errorCounts.Count), errorCounts);
        }

        [Fact]
        public void StopHoldsMessagesBackAndResumeGetsOnlyTheNewOnes()
        {
            StartBackend();
            BowserDiscord discord = Connect();
            Publish("1", "first");
            Expect(Line("Alice", "first"));
            discord.Stop();
            Publish("2", "second", "Bob");
            // Runs frames for half a second with no condition, to give a held-back message time to
            // appear if it wrongly would.
            RunUntil(() => false, 0.5);
            Assert.Equal(new[] { Line("Alice", "first") }, Shown());
            // The reconnect sends 1, the count of messages already held, so the backend replays
            // only Bob's message; Received shows both connects.
            discord.DebugSetupWebSocket();
            Expect(Line("Alice", "first"), Line("Bob", "second"));
            Assert.Equal(new[] { "connect 0", "connect 1" }, backend.Received());
        }

        [Fact]
        public void UploadSendsThePictureOnlyWithTheRightToken()
        {
            StartBackend();
            Texture2D picture = new Texture2D(5, 3);
            // The three clients use the right token, a token the backend rejects, and a null
            // token, which makes AuthenticationService fail; only the first must succeed.
            foreach (string token in new[] { "player-token", "wrong-token", null })
            {
                BowserDiscord discord = Connect(token);
                discord.UploadPicture(picture, "Mario", "{{USERNAME}} took this", true);
                RunUntil(() => discord.GetUploadStatus() != UploadStatus.InProgress);
                Assert.Equal(token == "player-token" ? UploadStatus.Success : UploadStatus.FailUnknown, discord.GetUploadStatus());
            }
            // Exactly one upload reaches the backend, with the placeholder replaced by the name
            // and the file saved as photo.png.
            Assert.Single(backend.Received(), "upload message=Mario took this upload_public=True file=photo.png");
            ImageResult png = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(folder, "photo.png")));
            Assert.Equal((5, 3), (png.Width, png.Height));
        }

        [Fact]
        public void AvatarsAreSharedByAuthorAndFallBackToTheAnonymousPicture()
        {
            StartBackend();
            // Only alice.png exists, a 6×4 PNG. bob.png is missing and Carol's URL points at a
            // port with no listener, so both fall back to the 1x1 anonymous picture.
            File.WriteAllBytes(Path.Combine(folder, "alice.png"), new Texture2D(6, 4).EncodeToPNG());
            Connect();
            Publish("1", "first", "Alice", "alice.png");
            Publish("2", "second", "Bob", "bob.png");
            Publish("3", "third", "Alice", "alice.png");
            Publish("4", "fourth", "Carol", "carol.png", FreePort());
            Expect(Line("Alice", "first", "6x4"), Line("Bob", "second"), Line("Alice", "third", "6x4"), Line("Carol", "fourth"));
            // Both Alice rows must hold the very same Texture2D instance, not two downloads.
            Assert.Same(Avatar(0), Avatar(2));
            Assert.Same(data.anonymousUserPicture, Avatar(1));
        }

        /// <summary>
        /// Records each error count for the reconnect test and always waits 50.
        /// </summary>
        public int GetRetryBackoff(int errorCount)
        {
            errorCounts.Add(errorCount);
            return 50;
        }

        public void Dispose()
        {
            foreach (BowserDiscord discord in discords)
            {
                discord.Stop();
            }
            backend?.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port; the listener is stopped at once
            // so the backend can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void StartBackend(string token = "player-token")
        {
            backend = ChatBackend.Start("http://127.0.0.1:" + port, token, folder);
        }

        private BowserDiscord Connect(string token = "player-token")
        {
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            BowserDiscord discord = new BowserDiscord(data, camera, new AuthenticationService(token), this, $"http://127.0.0.1:{port}/upload", $"ws://127.0.0.1:{port}/ws");
            discords.Add(discord);
            return discord;
        }

        private void Publish(string id, string content, string author = "Alice", string avatar = "missing.png", int? avatarPort = null)
        {
            // The values are inserted without escaping, so they must contain no quotes or
            // backslashes; the timestamp matches time, and the avatar port defaults to the
            // backend's own.
            backend.Publish($"{{\"id\":\"{id}\",\"htmlContent\":\"{content}\",\"htmlHeader\":\"{author}\",\"timestamp\":\"1700000000000\",\"avatarUrl\":\"http://127.0.0.1:{avatarPort ?? port}/files/{avatar}\"}}");
        }

        private static string Line(string author, string content, string avatar = "1x1")
        {
            // Describe's line for a row whose header is shown; the default avatar size "1x1" is
            // the anonymous picture's.
            return $"{author} - {time} | {content} | avatar {avatar}";
        }

        private Texture2D Avatar(int index)
        {
            return ((RawImage)ChatPanelExample.Field("avatarPicture").GetValue(data.messagesRoot.GetChild(index).GetComponent<BowserDiscordViewMessage>())).texture;
        }

        private string[] Shown()
        {
            // Describe ends every line with a newline, so splitting on '\n' leaves an empty last
            // piece, which is dropped.
            return ChatPanelExample.Describe(data).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        }

        private void Expect(params string[] lines)
        {
            // Waits for a match for up to 10 seconds and then asserts, so a timeout fails showing
            // both line lists.
            RunUntil(() => Shown().SequenceEqual(lines));
            Assert.Equal(lines, Shown());
        }

        private void RunUntil(Func<bool> done, double seconds = 10.0)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // done is checked before each frame, so nothing runs if it already holds; otherwise a
            // frame runs about every 10 ms until the time limit.
            while (!done() && DateTime.Now < end)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(10);
            }
        }
    }
}
