/*
 * Rhino and Vectorworks registration and the Rhino, Vectorworks, Revit and SketchUp detections on
 * Windows, each created as Program.GetPlugins creates it with only the registry swapped for the
 * in-memory stand-in.
 */
using Eltador.FileSystem;
using Eltador.Registry;
using Microsoft.Win32;
using Mono.Unix;

namespace Eltador.PluginRegistration.Tests;

/// <summary>
/// Each test builds its own InMemoryRegistryProvider, fills it with keys laid out like a real
/// install, hands it to a registration or detection class, then checks the registry, the files on
/// disk or the returned list of DetectedCadInstallation. No registry state is shared between tests.
/// Registration tests also use a Sandbox, disposed by using, for its Resolver, Logger and bin
/// folder, while detection tests need only a ListLogger. Detection tests add older versions,
/// viewers and unrelated subkeys so the expected list proves they are skipped. Assert.Equal on a
/// sequence also fixes the order of the results.
/// </summary>
public class WindowsRegistryTests
{
	/// <summary>
	/// Last segment of every Rhino plug-in key path checked below.
	/// </summary>
	private const string RhinoPluginId = "ad538828-dfb1-46da-8ace-55e7208ecdcd";

	/// <summary>
	/// For version 8 this probes Software\McNeel\Rhinoceros\8.0\Plug-Ins\&lt;id&gt;; the opened key
	/// is discarded because only its existence matters.
	/// </summary>
	private static bool HasRhinoPlugin(IRegistryKey root, int version) =>
		root.TryOpenSubKey($@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins\{RhinoPluginId}", out _);

	[Fact]
	public void Rhino_RegisterWritesThePluginKeyOfEachVersionAndUnregisterDeletesIt()
	{
		using var sandbox = new Sandbox();
		var registry = new InMemoryRegistryProvider();
		var rhino = new Rhino.WindowsRegistration(registry, sandbox.Logger);

		// Registering once per scope writes keys under both current user and local machine, which
		// the loop below checks root by root.
		rhino.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));
		rhino.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: true));

		foreach (var root in new[] { registry.GetCurrentUser(), registry.GetLocalMachine() })
		{
			foreach (int version in new[] { 7, 8 })
			{
				string path = $@"Software\McNeel\Rhinoceros\{version}.0\Plug-Ins\{RhinoPluginId}";
				Assert.True(root.TryOpenSubKey(path, out var key));
				Assert.Equal("Eltador.Rhino.Plugin", key.GetValue("Name"));
				Assert.Equal(1, key.GetValue("LoadMode"));
				Assert.Equal(0x10, key.GetValue("Type"));
				// RegPath is the root's own path behind two leading backslashes, then the key
				// path, so it differs between the two roots.
				Assert.Equal($@"\\{root.GetPath()}\{path}", key.GetValue("RegPath"));
				Assert.True(key.TryOpenSubKey("PlugIn", out var plugIn));
				// Each major version points at its own assembly in the bin folder, for example 7
				// gives Eltador.Rhino7.Plugin.dll.
				Assert.Equal(Path.Combine(sandbox.Bin, $"Eltador.Rhino{version}.Plugin.dll"), plugIn.GetValue("FileName"));
			}
		}

		// With UnregisterCurrentUserOnly set, only the current-user keys may go; the local-machine
		// keys must still exist afterwards.
		rhino.Unregister(new PluginUnregistrationParameters(sandbox.Resolver, UnregisterCurrentUserOnly: true));
		Assert.False(HasRhinoPlugin(registry.GetCurrentUser(), 7) || HasRhinoPlugin(registry.GetCurrentUser(), 8));
		Assert.True(HasRhinoPlugin(registry.GetLocalMachine(), 7) && HasRhinoPlugin(registry.GetLocalMachine(), 8));

		// Default parameters also remove the local-machine keys left by the previous step.
		rhino.Unregister(new PluginUnregistrationParameters(sandbox.Resolver));
		Assert.False(HasRhinoPlugin(registry.GetLocalMachine(), 7) || HasRhinoPlugin(registry.GetLocalMachine(), 8));
	}

	[Fact]
	public void Rhino_WindowsDetection_NamesServiceReleasesAndWorkInProgressBuilds()
	{
		var registry = new InMemoryRegistryProvider();
		var rhinoceros = registry.GetLocalMachine().CreateSubKey(@"SOFTWARE\McNeel\Rhinoceros");
		var seven = rhinoceros.CreateSubKey(@"7.0\Install");
		seven.SetValue("Version", "7.13.21348.13001", RegistryValueKind.String);
		seven.SetValue("ExePath", @"C:\Rhino 7\System\Rhino.exe", RegistryValueKind.String);
		var eight = rhinoceros.CreateSubKey(@"8.0\Install");
		eight.SetValue("Version", "8.0.23304.9001", RegistryValueKind.String);
		eight.SetValue("BuildType", "WIP", RegistryValueKind.String);
		eight.SetValue("ExePath", @"C:\Rhino WIP\System\Rhino.exe", RegistryValueKind.String);
		// The 6.0 key has a Version but no ExePath, and Settings is not a version key; neither
		// appears in the expected list.
		rhinoceros.CreateSubKey(@"6.0\Install").SetValue("Version", "6.35.21222.17001", RegistryValueKind.String);
		rhinoceros.CreateSubKey("Settings");

		// Version 7.13.21348.13001 yields "7 SR13" from its second part, while the 8.0 key's
		// BuildType WIP replaces that with "8 WIP".
		Assert.Equal(
			[new("Rhino", "7 SR13", @"C:\Rhino 7\System\Rhino.exe"), new DetectedCadInstallation("Rhino", "8 WIP", @"C:\Rhino WIP\System\Rhino.exe")],
			new Rhino.WindowsDetection(registry, new ListLogger()).FindInstalledCads());
	}

	[Fact]
	public void Vectorworks_RegisterFillsEachPluginFolderOfTheUserFoldersAndUnregisterDeletesThem()
	{
		using var sandbox = new Sandbox();
		// The first argument is the file content, which the assertions read back to tell the two
		// copied files apart.
		sandbox.WriteFile("library", "bin", "EltadorVW2026.vlb");
		sandbox.WriteFile("resources", "bin", "Eltador2026.vwr");
		string userFolder = sandbox.Folder("Vectorworks 2026");
		// The empty header file only makes the Plug-ins folder exist; the localized folder uses
		// the spelling Plugins instead.
		sandbox.WriteFile("", "Vectorworks 2026", "Plug-ins", "VWPluginLibraryRoutines.h");
		// A Workspaces folder exists too, but it must not receive an Eltador folder.
		sandbox.Folder("Vectorworks 2026", "Workspaces");
		string localizedFolder = sandbox.Folder("Vectorworks 2026 DEU");
		sandbox.WriteFile("", "Vectorworks 2026 DEU", "Plugins", "VWPluginLibraryRoutines.h");
		var registry = new InMemoryRegistryProvider();
		var vectorworks = registry.GetCurrentUser().CreateSubKey(@"Software\Nemetschek\Vectorworks 31");
		vectorworks.CreateSubKey("General").SetValue("User Folder", userFolder, RegistryValueKind.String);
		// The localized user folder sits under a language subkey, DEU\General, next to General in
		// the same version key.
		vectorworks.CreateSubKey(@"DEU\General").SetValue("User Folder", localizedFolder, RegistryValueKind.String);
		var registration = new Vectorworks.WindowsRegistration(new NativeFileSystemProvider(sandbox.Logger), registry, sandbox.Logger);

		registration.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));

		string[] eltadorFolders = [Path.Combine(userFolder, "Plug-ins", "Eltador"), Path.Combine(localizedFolder, "Plugins", "Eltador")];
		foreach (string eltador in eltadorFolders)
		{
			// The configuration file holds the absolute path of the plugin DLL in the bin folder.
			Assert.Equal(
				$$"""{"EltadorDllLocation":"{{Path.Combine(sandbox.Bin, "Eltador.Vectorworks.Plugin.dll")}}"}""",
				File.ReadAllText(Path.Combine(eltador, "VectorworksEltadorConfiguration.json")));
			Assert.True(File.Exists(Path.Combine(eltador, "CredentialsEltador.vst")));
			Assert.Equal("library", File.ReadAllText(Path.Combine(eltador, "EltadorVW2026.vlb")));
			Assert.Equal("resources", File.ReadAllText(Path.Combine(eltador, "Eltador2026.vwr")));
		}

		// A link count of 3 means the bin file plus one hard link in each of the two Eltador
		// folders.
		Assert.Equal(3, new UnixFileInfo(Path.Combine(sandbox.Bin, "EltadorVW2026.vlb")).LinkCount);
		Assert.False(Directory.Exists(Path.Combine(userFolder, "Workspaces", "Eltador")));

		registration.Unregister(new PluginUnregistrationParameters(sandbox.Resolver));

		Assert.All(eltadorFolders, eltador => Assert.False(Directory.Exists(eltador)));
		// Unregistering removes only the Eltador folders and keeps files that were already in the
		// plugin folder.
		Assert.True(File.Exists(Path.Combine(userFolder, "Plug-ins", "VWPluginLibraryRoutines.h")));
	}

	[Fact]
	public void Vectorworks_WindowsDetection_ReadsTheInstallPathOfSupportedYears()
	{
		var registry = new InMemoryRegistryProvider();
		var vectorworks = registry.GetLocalMachine().CreateSubKey(@"SOFTWARE\Vectorworks");
		// A null name sets the default value of the InstallPath key.
		vectorworks.CreateSubKey(@"Vectorworks 2025\InstallPath").SetValue(null!, @"C:\VW2025", RegistryValueKind.String);
		vectorworks.CreateSubKey(@"Vectorworks 2023\InstallPath").SetValue(null!, @"C:\VW2023", RegistryValueKind.String);
		vectorworks.CreateSubKey(@"Viewer 2025\InstallPath").SetValue(null!, @"C:\Viewer", RegistryValueKind.String);
		vectorworks.CreateSubKey(@"Vectorworks Viewer\InstallPath").SetValue(null!, @"C:\Viewer", RegistryValueKind.String);

		// Only 2025 is expected, so the 2023 key and both viewer keys are skipped; the executable
		// name carries the year.
		Assert.Equal(
			[new DetectedCadInstallation("Vectorworks", "2025", Path.Combine(@"C:\VW2025", "Vectorworks2025.exe"))],
			new Vectorworks.WindowsDetection(registry, new ListLogger()).FindInstalledCads());
	}

	[Fact]
	public void Revit_WindowsDetection_ReadsTheInstallationLocationOfEachProductKey()
	{
		var registry = new InMemoryRegistryProvider();
		var revit = registry.GetLocalMachine().CreateSubKey(@"SOFTWARE\Autodesk\Revit");
		// The year key holds a product key whose InstallationLocation is read; Components, the
		// 2024 key without a value and the non-year key give no result.
		revit.CreateSubKey(@"2025\REVIT-05:0409").SetValue("InstallationLocation", @"C:\Revit 2025", RegistryValueKind.String);
		revit.CreateSubKey(@"2025\Components");
		revit.CreateSubKey(@"2024\REVIT-04:0409");
		revit.CreateSubKey(@"Autodesk Revit\REVIT-00:0409").SetValue("InstallationLocation", @"C:\Revit", RegistryValueKind.String);

		Assert.Equal(
			[new DetectedCadInstallation("Revit", "2025", Path.Combine(@"C:\Revit 2025", "Revit.exe"))],
			new Revit.WindowsDetection(registry, new ListLogger()).FindInstalledCads());
	}

	[Fact]
	public void Sketchup_WindowsDetection_AddsTheSketchUpFolderFrom2025On()
	{
		var registry = new InMemoryRegistryProvider();
		var sketchup = registry.GetLocalMachine().CreateSubKey(@"SOFTWARE\SketchUp");
		// Install locations end with a backslash, as the expected paths show.
		sketchup.CreateSubKey(@"SketchUp 2024\InstallLocation").SetValue(null!, @"C:\SketchUp 2024\", RegistryValueKind.String);
		sketchup.CreateSubKey(@"SketchUp 2025\InstallLocation").SetValue(null!, @"C:\SketchUp 2025\", RegistryValueKind.String);
		sketchup.CreateSubKey(@"SketchUp 2016\InstallLocation").SetValue(null!, @"C:\SketchUp 2016\", RegistryValueKind.String);
		sketchup.CreateSubKey(@"LayOut 2024\InstallLocation").SetValue(null!, @"C:\LayOut\", RegistryValueKind.String);
		sketchup.CreateSubKey(@"SketchUp Viewer\InstallLocation").SetValue(null!, @"C:\Viewer\", RegistryValueKind.String);

		// For 2025 a SketchUp folder is added after the location before the executable, while 2024
		// uses the location as is; 2016, LayOut and Viewer are left out.
		Assert.Equal(
			[
				new("SketchUp", "2024", Path.Combine(@"C:\SketchUp 2024\", "SketchUp.exe")),
				new DetectedCadInstallation("SketchUp", "2025", Path.Combine(@"C:\SketchUp 2025\SketchUp\\", "SketchUp.exe")),
			],
			new Sketchup.WindowsDetection(registry, new ListLogger()).FindInstalledCads());
	}
}
