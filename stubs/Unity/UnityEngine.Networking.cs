// Stand-in for Unity's UnityEngine.Networking: UnityWebRequest handed on to HttpClient.
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using StbImageSharp;

namespace UnityEngine.Networking
{
    public interface IMultipartFormSection
    {
        void AddTo(MultipartFormDataContent form);
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        private readonly string name;
        private readonly string data;

        public MultipartFormDataSection(string name, string data)
        {
            this.name = name;
            this.data = data;
        }

        public void AddTo(MultipartFormDataContent form)
        {
            form.Add(new StringContent(data), name);
        }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        private readonly string name;
        private readonly ByteArrayContent content;
        private readonly string fileName;

        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            this.name = name;
            this.content = new ByteArrayContent(data);
            this.fileName = fileName;
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        }

        public void AddTo(MultipartFormDataContent form)
        {
            form.Add(content, name, fileName);
        }
    }

    public class UnityWebRequest
    {
        public enum Result
        {
            Success,
            ConnectionError,
            ProtocolError,
        }

        private static readonly HttpClient client = new HttpClient();
        private readonly HttpRequestMessage request;

        public DownloadHandler downloadHandler;
        /// <summary>
        /// Reads Success, the enum's first member, until the response arrives; in Unity, Result
        /// also has InProgress and DataProcessingError and reads InProgress until the request is
        /// done.
        /// </summary>
        public Result result;
        public string error;
        public long responseCode;
        public bool isDone { get; private set; }

        internal UnityWebRequest(HttpRequestMessage request, DownloadHandler downloadHandler)
        {
            this.request = request;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                section.AddTo(form);
            }
            return new UnityWebRequest(new HttpRequestMessage(HttpMethod.Post, uri) { Content = form }, new DownloadHandler());
        }

        public void SetRequestHeader(string name, string value)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Send();
            return new UnityWebRequestAsyncOperation(this);
        }

        private async void Send()
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    responseCode = (long)response.StatusCode;
                    downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                    result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                    error = responseCode >= 400 ? $"HTTP/1.1 {responseCode} {response.ReasonPhrase}" : null;
                }
            }
            catch (HttpRequestException ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            isDone = true;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        public override bool isDone => request.isDone;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return new UnityWebRequest(new HttpRequestMessage(HttpMethod.Get, uri), new DownloadHandlerTexture());
        }
    }

    public class DownloadHandler
    {
        internal byte[] data;

        public string text => data == null ? null : Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture => Decode(ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha));

        private static Texture2D Decode(ImageResult image)
        {
            Color[] pixels = new Color[image.Width * image.Height];
            for (int i = 0; i < pixels.Length; i += 1)
            {
                // Rows are copied with the top row first, as decoded; a texture that Unity decodes
                // holds its bottom row first.
                pixels[i] = new Color(image.Data[i * 4] / 255.0f, image.Data[i * 4 + 1] / 255.0f, image.Data[i * 4 + 2] / 255.0f, image.Data[i * 4 + 3] / 255.0f);
            }
            Texture2D texture = new Texture2D(image.Width, image.Height);
            texture.SetPixels(pixels);
            return texture;
        }
    }
}
