/*
 * Helpers shared by the tests: a logger that keeps every line, and a sandbox that holds a
 * temporary folder and points HOME, PATH and the macOS stand-ins in stubs/ at it until disposed.
 * The tests change these process-wide values, so none of them runs in parallel with another.
 */
using Claunia.PropertyList;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltador.PluginRegistration.Tests;

public class ListLogger : IRawLogger
{
	public List<string> Lines { get; } = [];

	public void Log(LogLevel level, string text) => Lines.Add($"{level} | {text}");

	public IDisposable BeginScope(string textBegin, string textEnd) => throw new NotSupportedException();

	public bool IsEnabled(LogLevel level) => true;

	public void LogRaw(string line) => Lines.Add(line);

	public void LogRaw(string[] lines) => Lines.AddRange(lines);
}

public sealed class Sandbox : IDisposable
{
	private readonly Dictionary<string, string?> _savedEnvironment = [];

	public Sandbox()
	{
		Root = Directory.CreateTempSubdirectory("eltador-tests-").FullName;
		string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs"));
		SetEnvironment("HOME", Folder("home"));
		SetEnvironment("XDG_CONFIG_HOME", null);
		SetEnvironment("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
		SetEnvironment("SYSTEM_PROFILER_APPLICATIONS", Folder("Applications"));
		SetEnvironment("DSCACHEUTIL_PASSWD", Path.Combine(Root, "passwd"));
	}

	public string Root { get; }

	public string Home => Path.Combine(Root, "home");

	/// <summary>
	/// The package folder that the resolver hands out for every plugin.
	/// </summary>
	public string Bin => Folder("bin");

	public ListLogger Logger { get; } = new();

	public IPathResolver Resolver => new NugetPackagePathResolver(Bin, isPortableBuild: false);

	public string Folder(params string[] parts)
	{
		string path = Path.Combine([Root, .. parts]);
		Directory.CreateDirectory(path);
		return path;
	}

	public string WriteFile(string content, params string[] parts)
	{
		string path = Path.Combine([Root, .. parts]);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, content);
		return path;
	}

	/// <summary>
	/// The users that the dscacheutil stand-in lists; each home is a folder of the sandbox.
	/// </summary>
	public void Users(params (string Name, int UserId, string Home)[] users) =>
		WriteFile(string.Concat(users.Select(u => $"{u.Name}:*:{u.UserId}:20::{u.Home}:/bin/zsh\n")), "passwd");

	/// <summary>
	/// An application bundle that the system_profiler stand-in finds; returns the bundle's path.
	/// </summary>
	public string Application(string folder, string name, string version)
	{
		string bundle = Folder("Applications", folder, name + ".app", "Contents");
		var info = new NSDictionary { ["CFBundleName"] = new NSString(name), ["CFBundleShortVersionString"] = new NSString(version) };
		PropertyListParser.SaveAsXml(info, new FileInfo(Path.Combine(bundle, "Info.plist")));
		return Path.GetDirectoryName(bundle)!;
	}

	public void Dispose()
	{
		foreach (var (name, value) in _savedEnvironment)
		{
			Environment.SetEnvironmentVariable(name, value);
		}

		Directory.Delete(Root, recursive: true);
	}

	private void SetEnvironment(string name, string? value)
	{
		_savedEnvironment[name] = Environment.GetEnvironmentVariable(name);
		Environment.SetEnvironmentVariable(name, value);
	}
}
