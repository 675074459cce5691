/*
 * One open registry key. The Try methods answer false where the key is absent or can't be opened
 * or created, instead of throwing. Disposing closes the key.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Eltador.Registry;

public interface IRegistryKey : IDisposable
{
	IRegistryKey CreateSubKey(string subkey);

	void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey);

	void DeleteValue(string name);

	string GetPath();

	string[] GetSubKeyNames();

	object? GetValue(string name);

	RegistryValueKind GetValueKind(string name);

	string[] GetValueNames();

	void SetValue(string name, object value, RegistryValueKind valueKind);

	bool TryCreateSubKey(string subkey, [NotNullWhen(true)] out IRegistryKey? registryKey);

	bool TryOpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, [NotNullWhen(true)] out IRegistryKey? registryKey);

	bool TryOpenSubKey(string name, [NotNullWhen(true)] out IRegistryKey? registryKey);
}
