/*
 * The jobs that write the embedded resources (SketchUp and Revit, on this system's path layout),
 * the remote logger between two processes, and the character clean-up of application names.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Eltador.FileSystem;

namespace Eltador.PluginRegistration.Tests;

public class FileJobTests
{
	[Fact]
	public void Sketchup_RegisterWritesTheLoaderFilesOfEachVersionAndUnregisterRemovesThem()
	{
		using var sandbox = new Sandbox();
		var sketchup = new Sketchup.Registration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger);

		sketchup.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));

		string[] pluginFolders = [.. new[] { "2024", "2025", "2026" }.Select(year =>
			Path.Combine(sandbox.Home, "Library", "Application Support", $"SketchUp {year}", "SketchUp", "Plugins"))];
		foreach (string plugins in pluginFolders)
		{
			Assert.Contains("SketchupExtension.new('Eltador', 'eltador/loader')", File.ReadAllText(Path.Combine(plugins, "eltador.rb")));
			Assert.True(File.Exists(Path.Combine(plugins, "eltador", "eltador.susig")));
			Assert.Equal(0, new FileInfo(Path.Combine(plugins, "eltador", "empty.txt")).Length);
			string loader = File.ReadAllText(Path.Combine(plugins, "eltador", "loader.rb"));
			Assert.Contains($"PLUGIN_HOST_FILE = \"{Path.Combine(sandbox.Bin, "EltadorSketchupPluginHost.bundle")}\"\n", loader);
			Assert.DoesNotContain("{SketchupPluginHostFile}", loader);
		}

		sketchup.Unregister(new PluginUnregistrationParameters(sandbox.Resolver, UnregisterCurrentUserOnly: true));

		Assert.All(pluginFolders, plugins => Assert.Empty(Directory.GetFileSystemEntries(plugins)));
	}

	[Fact]
	public void Revit_RegisterWritesTheAddInManifestOfEachVersionAndUnregisterDeletesIt()
	{
		using var sandbox = new Sandbox();
		string bin = sandbox.Folder("R&D <bin>");
		// The application data folder is used only where it exists, as it always does on Windows.
		sandbox.Folder("home", ".config");
		var revit = new Revit.WindowsRegistration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger);
		string version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;

		revit.Register(new PluginRegistrationParameters(new NugetPackagePathResolver(bin, isPortableBuild: false), ShouldRegisterForAllUsers: false));

		int[] years = [2023, 2024, 2025, 2026, 2027];
		foreach (int year in years)
		{
			string folder = Revit.WindowsRegistration.GetRevitDirectoryPath(false, year);
			Assert.Equal(Path.Combine(sandbox.Home, ".config", "Autodesk", "Revit", "Addins", year.ToString()), folder);
			var addIn = XDocument.Load(Path.Combine(folder, "0_Eltador.addin")).Root!.Element("AddIn")!;
			Assert.Equal(Path.Combine(bin, $"Eltador.Revit.Plugin.{year}.dll"), addIn.Element("Assembly")!.Value);
			Assert.Equal($"Eltador {version}", addIn.Element("Name")!.Value);
			Assert.Equal("Application", addIn.Attribute("Type")!.Value);
		}

		revit.Unregister(new PluginUnregistrationParameters(sandbox.Resolver, UnregisterCurrentUserOnly: true));

		Assert.All(years, year => Assert.False(File.Exists(Path.Combine(Revit.WindowsRegistration.GetRevitDirectoryPath(false, year), "0_Eltador.addin"))));
	}

	[Fact]
	public void RemoteLoggerListener_HandsTheLinesOfTheChildProcessToTheLocalLogger()
	{
		using var sandbox = new Sandbox();
		string pipeName = "eltador-tests-" + Guid.NewGuid().ToString("N")[..8];
		using var listener = new RemoteLoggerListener(pipeName);
		var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Eltador.PluginRegistration.dll"), "--nuget", sandbox.Bin, "--remote-logger", pipeName })
		{
			startInfo.ArgumentList.Add(argument);
		}

		// On this system the child ends with an error after logging, since RemoteLoggerWriter.WaitUntilAllRead
		// supports Windows and macOS only; its lines arrive all the same.
		listener.RunWithProcess(startInfo, sandbox.Logger);

		Assert.Contains(sandbox.Logger.Lines, line => line.EndsWith(" | Information | All plugins have been registered successfully."));

		// A child that fails before it connects ends the run instead of leaving the listener waiting.
		using var unconnected = new RemoteLoggerListener(pipeName + "-unconnected");
		Assert.False(unconnected.RunWithProcess(new ProcessStartInfo("dotnet", [startInfo.ArgumentList[0], "--bogus"]) { RedirectStandardOutput = true }, sandbox.Logger));
	}

	[Fact]
	public void RemoteLoggerWriter_StaysUnconnectedWhenNoListenerComesWithinItsWait()
	{
		// Each attempt waits 30 seconds for the listener before it gives up.
		Assert.Null(Record.Exception(() => new RemoteLoggerWriter("eltador-tests-" + Guid.NewGuid().ToString("N")[..8]).Dispose()));
	}

	[Fact]
	public void UnsupportedCharacterReplacement_MapsLookAlikeDashesAndDotsAndDropsLeftToRightMarks()
	{
		Assert.Equal("Archicad 28-0.1 INT-R1", UnsupportedCharacterReplacement.ApplyAll("Archicad\u200E 28\u20100\u20241 INT\u2212R1\u200E"));
	}
}
