/*
 * The Windows registry through Microsoft.Win32.Registry. Each root is handed out as a new key
 * wrapper; a key opened read-only can be written only through a subkey opened for writing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Eltador.Registry;

[SupportedOSPlatform("windows")]
public class NativeRegistryProvider : IRegistryProvider
{
	/// <summary>
	/// Each call returns a new wrapper around the same process-wide root object from
	/// Microsoft.Win32.Registry.
	/// </summary>
	public IRegistryKey GetCurrentUser() => new NativeRegistryKey(Microsoft.Win32.Registry.CurrentUser);

	public IRegistryKey GetLocalMachine() => new NativeRegistryKey(Microsoft.Win32.Registry.LocalMachine);

	public IRegistryKey GetUsers() => new NativeRegistryKey(Microsoft.Win32.Registry.Users);

	private class NativeRegistryKey : IRegistryKey
	{
		private readonly RegistryKey _key;

		public NativeRegistryKey(RegistryKey key)
		{
			_key = key;
		}

		/// <summary>
		/// The subkey is opened if it exists, created otherwise, and always writable, even when
		/// this key was opened read-only.
		/// </summary>
		public IRegistryKey CreateSubKey(string subkey) => new NativeRegistryKey(_key.CreateSubKey(subkey, writable: true));

		public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey) => _key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);

		public void DeleteValue(string name) => _key.DeleteValue(name);

		/// <summary>
		/// Name is the full path from the root, for example HKEY_LOCAL_MACHINE\SOFTWARE\SketchUp,
		/// which the logs quote.
		/// </summary>
		public string GetPath() => _key.Name;

		public string[] GetSubKeyNames() => _key.GetSubKeyNames();

		public object? GetValue(string name) => _key.GetValue(name);

		public RegistryValueKind GetValueKind(string name) => _key.GetValueKind(name);

		public string[] GetValueNames() => _key.GetValueNames();

		public void SetValue(string name, object value, RegistryValueKind valueKind) => _key.SetValue(name, value, valueKind);

		public bool TryCreateSubKey(string subkey, [NotNullWhen(true)] out IRegistryKey? registryKey)
		{
			try
			{
				registryKey = CreateSubKey(subkey);
				return true;
			}
			catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
			{
				registryKey = null;
				return false;
			}
		}

		public bool TryOpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, [NotNullWhen(true)] out IRegistryKey? registryKey)
		{
			registryKey = null;
			try
			{
				// OpenSubKey gives null for a missing key, so absence also ends in false without
				// an exception.
				if (_key.OpenSubKey(name, permissionCheck) is { } subKey)
				{
					registryKey = new NativeRegistryKey(subKey);
				}
			}
			catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException)
			{
			}

			return registryKey != null;
		}

		/// <summary>
		/// ReadSubTree opens the key read-only, so a SetValue or DeleteValue on the result is
		/// refused.
		/// </summary>
		public bool TryOpenSubKey(string name, [NotNullWhen(true)] out IRegistryKey? registryKey) =>
			TryOpenSubKey(name, RegistryKeyPermissionCheck.ReadSubTree, out registryKey);

		public void Dispose() => _key.Dispose();
	}
}
