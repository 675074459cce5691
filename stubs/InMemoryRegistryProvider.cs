/*
 * Stand-in for the Windows registry, which these machines lack; compiled into the tests only. Its
 * three roots, HKEY_CURRENT_USER, HKEY_LOCAL_MACHINE and HKEY_USERS, hold keys and typed values in
 * memory. As in the registry: key and value names are case-insensitive, a backslash path opens or
 * creates nested keys in one call, a null or empty value name is the key's default value, and a key
 * opened without write access refuses changes. The Try methods answer false, not throw, where the
 * real key would be absent or refused.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace Eltador.Registry;

public class InMemoryRegistryProvider : IRegistryProvider
{
	private readonly Node _currentUser = new("HKEY_CURRENT_USER");
	private readonly Node _localMachine = new("HKEY_LOCAL_MACHINE");
	private readonly Node _users = new("HKEY_USERS");

	public IRegistryKey GetCurrentUser() => new Key(_currentUser, writable: true);

	public IRegistryKey GetLocalMachine() => new Key(_localMachine, writable: true);

	public IRegistryKey GetUsers() => new Key(_users, writable: true);

	private class Node(string path)
	{
		public string Path { get; } = path;
		public Dictionary<string, Node> SubKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
		public Dictionary<string, (object Value, RegistryValueKind Kind)> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

		public Node? Find(string subkey, bool create)
		{
			Node node = this;
			foreach (string name in subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries))
			{
				if (!node.SubKeys.TryGetValue(name, out var child))
				{
					if (!create)
					{
						return null;
					}

					child = node.SubKeys[name] = new Node(node.Path + "\\" + name);
				}

				node = child;
			}

			return node;
		}
	}

	private class Key(Node node, bool writable) : IRegistryKey
	{
		public IRegistryKey CreateSubKey(string subkey)
		{
			EnsureWritable();
			return new Key(node.Find(subkey, create: true)!, writable: true);
		}

		public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
		{
			EnsureWritable();
			int separator = subkey.LastIndexOf('\\');
			Node? parent = separator < 0 ? node : node.Find(subkey[..separator], create: false);
			if ((parent is null || !parent.SubKeys.Remove(subkey[(separator + 1)..])) && throwOnMissingSubKey)
			{
				throw new ArgumentException($"Cannot delete a subkey tree because the subkey '{subkey}' does not exist.");
			}
		}

		public void DeleteValue(string name)
		{
			EnsureWritable();
			if (!node.Values.Remove(name ?? string.Empty))
			{
				throw new ArgumentException($"No value exists with the name '{name}'.");
			}
		}

		public string GetPath() => node.Path;

		public string[] GetSubKeyNames() => [.. node.SubKeys.Keys];

		public object? GetValue(string name) => node.Values.TryGetValue(name ?? string.Empty, out var value) ? value.Value : null;

		public RegistryValueKind GetValueKind(string name) =>
			node.Values.TryGetValue(name ?? string.Empty, out var value) ? value.Kind : throw new IOException($"The value '{name}' does not exist.");

		public string[] GetValueNames() => [.. node.Values.Keys];

		public void SetValue(string name, object value, RegistryValueKind valueKind)
		{
			EnsureWritable();
			node.Values[name ?? string.Empty] = (valueKind switch
			{
				RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString()!,
				RegistryValueKind.DWord => Convert.ToInt32(value),
				RegistryValueKind.QWord => Convert.ToInt64(value),
				_ => value,
			}, valueKind);
		}

		public bool TryCreateSubKey(string subkey, [NotNullWhen(true)] out IRegistryKey? registryKey)
		{
			registryKey = writable ? CreateSubKey(subkey) : null;
			return registryKey != null;
		}

		public bool TryOpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck, [NotNullWhen(true)] out IRegistryKey? registryKey)
		{
			registryKey = node.Find(name, create: false) is { } subNode
				? new Key(subNode, permissionCheck == RegistryKeyPermissionCheck.ReadWriteSubTree || (permissionCheck == RegistryKeyPermissionCheck.Default && writable))
				: null;
			return registryKey != null;
		}

		public bool TryOpenSubKey(string name, [NotNullWhen(true)] out IRegistryKey? registryKey) =>
			TryOpenSubKey(name, RegistryKeyPermissionCheck.ReadSubTree, out registryKey);

		public void Dispose()
		{
		}

		private void EnsureWritable()
		{
			if (!writable)
			{
				throw new UnauthorizedAccessException($"Cannot write to the registry key '{node.Path}'.");
			}
		}
	}
}
