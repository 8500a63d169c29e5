// Stand-in for the Unity engine (UnityEngine): Debug, Application, JsonUtility and Texture2D.
using System;
using System.IO;
using System.Text.Json;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed values here, whereas Unity reports whether it runs in the editor and whether it is
        /// playing.
        /// </summary>
        public static bool isEditor => false;
        public static bool isPlaying => true;
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, options);
            }
            catch (JsonException ex)
            {
                throw new ArgumentException(ex.Message, ex);
            }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Texture2D : Object
    {
        public readonly int width;
        public readonly int height;
        private Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            this.pixels = new Color[width * height];
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            // Takes an array of any length, whereas Unity rejects one shorter than width times
            // height.
            pixels = (Color[])colors.Clone();
        }

        /// <summary>
        /// Does nothing here; in Unity it uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public byte[] EncodeToPNG()
        {
            byte[] data = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i += 1)
            {
                data[i * 4] = (byte)(pixels[i].r * 255.0f);
                data[i * 4 + 1] = (byte)(pixels[i].g * 255.0f);
                data[i * 4 + 2] = (byte)(pixels[i].b * 255.0f);
                data[i * 4 + 3] = (byte)(pixels[i].a * 255.0f);
            }
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
