/*
 * Reads resources embedded in this assembly by short name, either as text through a StreamReader
 * or as raw bytes, and disposes the stream after each read.
 */
using System.IO;

namespace Eltador.PluginRegistration
{
    public static class ResourceManager
    {
        public static string ReadResourceText(string resourceName)
        {
            using var stream = ReadResource(resourceName);
            using var streamReader = new StreamReader(stream);

            return streamReader.ReadToEnd();
        }

        public static byte[] ReadResourceBytes(string resourceName)
        {
            using var stream = ReadResource(resourceName);
            return stream.ReadToEnd();
        }

        private static Stream ReadResource(string resourceName)
        {
            // Short names get a fixed prefix; e.g. "a.txt" becomes
            // Eltador.PluginRegistration.Resources.a.txt.
            var fullResourceName = $"Eltador.PluginRegistration.Resources.{resourceName}";
            return typeof(ResourceManager).Assembly.GetManifestResourceStream(fullResourceName);
        }
    }
}
