/*
 * Reads files embedded in this assembly under the namespace's Resources folder, either as text or
 * as bytes. A missing resource is logged as an error and reported by returning false rather than
 * by throwing.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Eltador.PluginRegistration;

public static class ResourceManager
{
	public static bool TryReadResourceText(string resourceName, [NotNullWhen(true)] out string? resourceText, ILogger logger)
	{
		using var resourceStream = ReadResource(resourceName);
		if (resourceStream is null)
		{
			logger.LogError($"Unable to read the resource text from {resourceName}.");
			resourceText = null;
			return false;
		}

		// StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
		using var reader = new StreamReader(resourceStream);
		resourceText = reader.ReadToEnd();
		return true;
	}

	public static bool TryReadResourceBytes(string resourceName, [NotNullWhen(true)] out byte[]? resourceBytes, ILogger logger)
	{
		using var resourceStream = ReadResource(resourceName);
		if (resourceStream is null)
		{
			logger.LogError($"Unable to read the resource bytes from {resourceName}.");
			resourceBytes = null;
			return false;
		}

		resourceBytes = resourceStream.ReadToEnd();
		return true;
	}

	private static Stream? ReadResource(string resourceName)
	{
		// The manifest name is built from the namespace, for example "x.json" becomes
		// "Eltador.PluginRegistration.Resources.x.json".
		var resourcePath = $"{typeof(ResourceManager).Namespace}.Resources.{resourceName}";
		return typeof(ResourceManager).Assembly.GetManifestResourceStream(resourcePath);
	}
}
