// Stand-in for the chat backend server: relays Discord messages (lines on standard input) over a WebSocket, takes uploads.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace Backend
{
    public class ChatBackend
    {
        private readonly List<string> messages = new List<string>();
        private readonly List<string> received = new List<string>();
        private readonly string token;
        private readonly string filesFolder;
        private readonly WebApplication app;
        private TaskCompletionSource published = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public static void Main(string[] args)
        {
            ChatBackend backend = Start(args[0], args[1], args[2]);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                backend.Publish(line);
            }
            backend.Stop();
        }

        public static ChatBackend Start(string url, string token, string filesFolder)
        {
            ChatBackend backend = new ChatBackend(url, token, filesFolder);
            Task.Run(() => backend.app.StartAsync()).Wait();
            return backend;
        }

        private ChatBackend(string url, string token, string filesFolder)
        {
            this.token = token;
            this.filesFolder = Directory.CreateDirectory(filesFolder).FullName;
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            this.app = builder.Build();
            app.UseWebSockets();
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(this.filesFolder), RequestPath = "/files" });
            app.Map("/ws", Relay);
            app.MapPost("/upload", Upload);
        }

        public void Stop()
        {
            Task.Run(() => app.StopAsync(new CancellationTokenSource(1000).Token)).Wait();
        }

        public void Publish(string line)
        {
            JsonObject message = JsonNode.Parse(line).AsObject();
            lock (messages)
            {
                message["updatedAt"] = (messages.Count + 1).ToString();
                messages.Add(message.ToJsonString());
                published.SetResult();
                published = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public string[] Received()
        {
            lock (received)
            {
                return received.ToArray();
            }
        }

        private void Report(string line)
        {
            Console.WriteLine(line);
            lock (received)
            {
                received.Add(line);
            }
        }

        private async Task Relay(HttpContext context)
        {
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult first = await socket.ReceiveAsync(buffer, CancellationToken.None);
            string[] init = Encoding.UTF8.GetString(buffer, 0, first.Count).Split(' ');
            Report("connect " + init[0]);
            if (init.Length != 2 || init[1] != token)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Wrong token", CancellationToken.None);
                return;
            }

            int sent = int.Parse(init[0]);
            Task closed = socket.ReceiveAsync(buffer, CancellationToken.None);
            while (!closed.IsCompleted)
            {
                List<string> pending;
                Task next;
                lock (messages)
                {
                    pending = messages.GetRange(sent, messages.Count - sent);
                    next = published.Task;
                }
                foreach (string message in pending)
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                sent += pending.Count;
                await Task.WhenAny(next, closed);
            }
        }

        private async Task Upload(HttpContext context)
        {
            if (context.Request.Headers.Authorization != token)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            IFormCollection form = await context.Request.ReadFormAsync();
            IFormFile file = form.Files["file"];
            using (FileStream stream = File.Create(Path.Combine(filesFolder, Path.GetFileName(file.FileName))))
            {
                await file.CopyToAsync(stream);
            }
            Report($"upload message={form["message"]} upload_public={form["upload_public"]} file={file.FileName}");
        }
    }
}
