/*
 * The macOS registrations and detections, created as Program.GetPlugins creates them, with the real
 * file system in a sandbox and the system_profiler and dscacheutil stand-ins in stubs/ first on
 * PATH.
 */
using Claunia.PropertyList;
using Eltador.FileSystem;
using Mono.Unix;

namespace Eltador.PluginRegistration.Tests;

public class MacTests
{
	/// <summary>
	/// Creates the parent folder first, so a preferences path under a fresh sandbox home can be
	/// written as XML in a single call.
	/// </summary>
	private static void SavePlist(NSDictionary root, string path)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		PropertyListParser.SaveAsXml(root, new FileInfo(path));
	}

	/// <summary>
	/// The cast assumes a dictionary at the root; a file whose root is another property list type
	/// throws InvalidCastException here.
	/// </summary>
	private static NSDictionary LoadPlist(string path) => (NSDictionary)PropertyListParser.Parse(new FileInfo(path));

	/// <summary>
	/// Writes home/Library/Preferences/fileName with an Include dictionary under "Add-On Manager"
	/// holding the given pairs as strings; no "Include Number" is written, so any such key read
	/// back later was set by the registration.
	/// </summary>
	private static string ArchicadPreferences(string home, string fileName, params (string Key, string Value)[] include)
	{
		var includeFolder = new NSDictionary();
		foreach (var (key, value) in include)
		{
			includeFolder[key] = new NSString(value);
		}

		string path = Path.Combine(home, "Library", "Preferences", fileName);
		SavePlist(new NSDictionary { ["Add-On Manager"] = new NSDictionary { ["Include"] = includeFolder } }, path);
		return path;
	}

	/// <summary>
	/// Reads the Include dictionary back through both levels and throws if either level is missing
	/// after a run.
	/// </summary>
	private static NSDictionary ArchicadInclude(string path) => (NSDictionary)((NSDictionary)LoadPlist(path)["Add-On Manager"])["Include"];

	[Fact]
	public void Archicad_RegisterCleansEveryUserThenAddsTheEntryAndUnregisterRemovesIt()
	{
		using var sandbox = new Sandbox();
		string carol = sandbox.Folder("Users", "carol");
		// Four accounts: one with id 0 and a home outside the sandbox, the one whose home is
		// sandbox.Home, one whose home holds no preferences, and one whose home holds a release 29
		// file.
		sandbox.Users(("root", 0, "/var/root"), ("alice", 501, sandbox.Home), ("bob", 502, sandbox.Folder("Users", "bob")), ("carol", 503, carol));
		// Entries #1. and #4. belong to other add-ons and #3. is free; the old host entry sits at
		// #2., so the test can see whether Register reuses that slot.
		string current = ArchicadPreferences(sandbox.Home, "com.graphisoft.AC 28.0.0 INT R1.plist",
			("#1.", "lan.null2:///Other/First.bundle"), ("#2.", "lan.null2:///Old/Eltador.Archicad.Plugin.Host28.bundle"), ("#4.", "lan.null2:///Other/Fourth.bundle"));
		// The text of this release 26 file is read now and compared after Register, which must
		// leave it byte for byte unchanged.
		string unsupported = ArchicadPreferences(sandbox.Home, "com.graphisoft.AC 26.0.0 INT R1.plist", ("#1.", "lan.null2:///Old/Eltador.Archicad.Plugin.Host26.bundle"));
		// After Register this file keeps only "Include Number" with 0, so its old host entry is
		// removed and no new entry is added for this user.
		string other = ArchicadPreferences(carol, "com.graphisoft.AC-ARM 29.0.0 INT R1.plist", ("#1.", "lan.null2:///Old/Eltador.Archicad.Plugin.Host29.bundle"));
		string unsupportedText = File.ReadAllText(unsupported);
		var archicad = new Archicad.MacRegistration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger);

		archicad.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));

		var include = ArchicadInclude(current);
		// The old #2. slot is reused instead of taking a new id, and Include Number becomes 4, the
		// highest id present, not 3, the number of entries.
		Assert.Equal(["#1.", "#2.", "#4.", "Include Number"], include.Keys.Order());
		// The prefix is followed directly by the absolute bundle path under Bin, whose leading
		// slash makes three slashes in all.
		Assert.Equal("lan.null2://" + Path.Combine(sandbox.Bin, "Eltador.Archicad.Plugin.Host28.bundle"), include["#2."].ToString());
		Assert.Equal(4, ((NSNumber)include["Include Number"]).ToInt());
		Assert.Equal(["Include Number"], ArchicadInclude(other).Keys);
		Assert.Equal(0, ((NSNumber)ArchicadInclude(other)["Include Number"]).ToInt());
		Assert.Equal(unsupportedText, File.ReadAllText(unsupported));

		// Only the host entry at #2. is removed; the foreign #1. and #4. stay.
		archicad.Unregister(new PluginUnregistrationParameters(sandbox.Resolver, UnregisterCurrentUserOnly: true));

		Assert.Equal(["#1.", "#4.", "Include Number"], ArchicadInclude(current).Keys.Order());
	}

	[Fact]
	public void Archicad_RegisterFailsWhenNoUserHasPreferences()
	{
		using var sandbox = new Sandbox();
		// The only account's home has no preferences file and sandbox.Home has none either, so
		// Register throws even though ShouldRegisterForAllUsers is false.
		sandbox.Users(("bob", 502, sandbox.Folder("Users", "bob")));
		var archicad = new Archicad.MacRegistration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger);

		Assert.Throws<FailedAllUserRegistrationException>(() => archicad.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false)));
	}

	[Fact]
	public void GetAllUsers_KeepsOnlyRegularAccounts()
	{
		using var sandbox = new Sandbox();
		// Only the last entry survives: _hidden shows that a /Users home is not enough when the
		// name starts with an underscore, and the 502 entry shows that a regular id is not enough
		// when the home is /var/empty.
		sandbox.Users(("root", 0, "/var/root"), ("_spotlight", 600, "/var/empty"), ("_hidden", 601, "/Users/_hidden"), ("nobody", 502, "/var/empty"), ("alice", 501, "/Users/alice"));

		// The record compares name, home and id, so all three must match the passwd line.
		Assert.Equal([new MacTools.UserInfo("alice", "/Users/alice", 501)], MacTools.GetAllUsers());
	}

	[Fact]
	public void Archicad_MacDetection_KeepsSupportedReleasesAndDropsTheBuildSuffix()
	{
		using var sandbox = new Sandbox();
		// Application returns the .app folder, which is also the path the detection reports.
		string archicad = sandbox.Application("Graphisoft", "Archicad 28", "28.0.0 (3001) INT");
		sandbox.Application("Graphisoft", "Archicad 26", "26.0.0 (4000) INT");
		// Neither the release 26 bundle nor the Beta bundle is reported; for the kept one the
		// trailing " INT" is cut while the build number in parentheses stays.
		sandbox.Application("Graphisoft", "Archicad 28 Beta", "28.1.0 (100) INT");

		Assert.Equal([new DetectedCadInstallation("Archicad", "28.0.0 (3001)", archicad)], new Archicad.MacDetection(sandbox.Logger).FindInstalledCads());
	}

	[Fact]
	public void Rhino_RegisterWritesPreferencesAndLinksTheVersion8PluginAndUnregisterRemovesThem()
	{
		using var sandbox = new Sandbox();
		// The file already holds an unrelated key and a stale key under the registration prefix.
		string preferences = Path.Combine(sandbox.Home, "Library", "Preferences", "com.mcneel.rhinoceros.7.plist");
		SavePlist(new NSDictionary { ["Window.Size"] = new NSString("kept"), ["User.PlugInRegistry.6.ad538828-dfb1-46da-8ace-55e7208ecdcd.Stale"] = new NSString("old") }, preferences);
		var rhino = new Rhino.MacRegistration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger);

		rhino.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));

		const string Prefix = "User.PlugInRegistry.6.ad538828-dfb1-46da-8ace-55e7208ecdcd.";
		var root = LoadPlist(preferences);
		// The stale key is gone and four keys under the prefix plus the unrelated key remain, so
		// Register clears the prefix before writing; ordinal sorting keeps the dotted keys in a
		// fixed order.
		Assert.Equal([Prefix + "LoadMode", Prefix + "Name", Prefix + "PlugIn.FileName", Prefix + "Type", "Window.Size"], root.Keys.Order(StringComparer.Ordinal));
		Assert.Equal(Path.Combine(sandbox.Bin, "Eltador.Rhino7.Plugin.dll"), root[Prefix + "PlugIn.FileName"].ToString());
		Assert.Equal("Eltador.Rhino.Plugin", root[Prefix + "Name"].ToString());
		// LoadMode and Type are stored as the integers 1 and 16.
		Assert.Equal((1, 16), (((NSNumber)root[Prefix + "LoadMode"]).ToInt(), ((NSNumber)root[Prefix + "Type"]).ToInt()));
		// Version 8 gets no preference keys but a MacPlugIns folder under Application Support.
		string plugIns = Path.Combine(sandbox.Home, "Library", "Application Support", "McNeel", "Rhinoceros", "8.0", "MacPlugIns");
		var folder = new UnixDirectoryInfo(plugIns);
		// The expected mode is 755, rwx for the owner and r-x for group and others, and the folder
		// must belong to the owner of the home folder.
		Assert.Equal(FileAccessPermissions.UserReadWriteExecute | FileAccessPermissions.GroupRead | FileAccessPermissions.GroupExecute
			| FileAccessPermissions.OtherRead | FileAccessPermissions.OtherExecute, folder.FileAccessPermissions);
		Assert.Equal(new UnixDirectoryInfo(sandbox.Home).OwnerUserId, folder.OwnerUserId);
		string link = Path.Combine(plugIns, "Eltador.Rhino8.Plugin.rhp");
		// The .rhp entry is a symbolic link to the version 8 dll in Bin, not a copy.
		Assert.Equal(Path.Combine(sandbox.Bin, "Eltador.Rhino8.Plugin.dll"), new FileInfo(link).LinkTarget);

		rhino.Unregister(new PluginUnregistrationParameters(sandbox.Resolver, UnregisterCurrentUserOnly: true));

		// Unregister removes every key under the prefix, keeps Window.Size and deletes the link.
		Assert.Equal(["Window.Size"], LoadPlist(preferences).Keys);
		Assert.False(File.Exists(link));
	}

	[Fact]
	public void Rhino_MacDetection_KeepsRhinoFromVersion6()
	{
		using var sandbox = new Sandbox();
		string rhino7 = sandbox.Application("", "Rhino 7", "7.4 (7.4.21078)");
		string rhino8 = sandbox.Application("", "Rhino 8", "8.1 (8.1.23325)");
		sandbox.Application("", "Rhinoceros 5", "5.5.2");
		sandbox.Application("", "Grasshopper", "1.0");

		// Versions 7 and 8 are reported with their full version strings and in this order; the
		// version 5 bundle and the unrelated bundle are not.
		Assert.Equal(
			[new("Rhino", "7.4 (7.4.21078)", rhino7), new DetectedCadInstallation("Rhino", "8.1 (8.1.23325)", rhino8)],
			new Rhino.MacDetection(sandbox.Logger).FindInstalledCads());
	}

	[Fact]
	public void Vectorworks_RegisterRebuildsTheLibraryPerUserOrForAllUsersAndUnregisterDeletesIt()
	{
		using var sandbox = new Sandbox();
		// library is the Contents folder of the package's .vwlibrary bundle, whose Info.plist,
		// executable and resources the next three lines write.
		string library = Path.Combine(sandbox.Bin, "EltadorVW2026.vwlibrary", "Contents");
		sandbox.WriteFile("info", "bin", "EltadorVW2026.vwlibrary", "Contents", "Info.plist");
		sandbox.WriteFile("executable", "bin", "EltadorVW2026.vwlibrary", "Contents", "MacOS", "EltadorVW2026");
		sandbox.WriteFile("strings", "bin", "EltadorVW2026.vwlibrary", "Contents", "Resources", "Eltador2026.vwr", "strings.txt");
		// The per-user Plug-ins folder exists beforehand, as do the application with version
		// 31.0.2 and its Plug-Ins folder for all users.
		string perUser = sandbox.Folder("home", "Library", "Application Support", "Vectorworks", "2026", "Plug-ins");
		sandbox.Application("Vectorworks 2026", "Vectorworks", "31.0.2 (765432)");
		string allUsers = sandbox.Folder("Applications", "Vectorworks 2026", "Plug-Ins");
		// The detection is handed in so the registration can find the installation whose Plug-Ins
		// folder receives the all-users copy.
		var registration = new Vectorworks.MacRegistration(new NativeFileSystemProvider(sandbox.Logger), sandbox.Logger, new Vectorworks.MacDetection(sandbox.Logger));

		registration.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false));

		string eltador = Path.Combine(perUser, "Eltador");
		string contents = Path.Combine(eltador, "EltadorVW2026.vwlibrary", "Contents");
		// Per user, Info.plist and the resource files are symbolic links into the package.
		Assert.Equal(Path.Combine(library, "Info.plist"), new FileInfo(Path.Combine(contents, "Info.plist")).LinkTarget);
		Assert.Equal(Path.Combine(library, "Resources", "Eltador2026.vwr", "strings.txt"), new FileInfo(Path.Combine(contents, "Resources", "Eltador2026.vwr", "strings.txt")).LinkTarget);
		// The executable is a real copy: it has no link target and holds the package's text.
		Assert.Null(new FileInfo(Path.Combine(contents, "MacOS", "EltadorVW2026")).LinkTarget);
		Assert.Equal("executable", File.ReadAllText(Path.Combine(contents, "MacOS", "EltadorVW2026")));
		// Next to the executable sits a JSON file whose only key names the managed dll in Bin; the
		// raw string uses double braces for the interpolated path and single braces for the JSON.
		Assert.Equal(["EltadorVW2026", "VectorworksEltadorConfiguration.json"], Directory.GetFiles(Path.Combine(contents, "MacOS")).Select(Path.GetFileName).Order());
		Assert.Equal(
			$$"""{"EltadorDllLocation":"{{Path.Combine(sandbox.Bin, "Eltador.Vectorworks.Plugin.dll")}}"}""",
			File.ReadAllText(Path.Combine(contents, "MacOS", "VectorworksEltadorConfiguration.json")));
		// The resources folder also appears directly in the Eltador folder, linked into the
		// package, together with a credentials file.
		Assert.Equal(Path.Combine(library, "Resources", "Eltador2026.vwr", "strings.txt"), new FileInfo(Path.Combine(eltador, "Eltador2026.vwr", "strings.txt")).LinkTarget);
		Assert.True(File.Exists(Path.Combine(eltador, "CredentialsEltador.vst")));
		// A per-user run writes nothing to the all-users folder.
		Assert.False(Directory.Exists(Path.Combine(allUsers, "Eltador")));

		registration.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: true));

		// Switching to all users removes the per-user copy and builds the one under the
		// application's Plug-Ins.
		Assert.False(Directory.Exists(eltador));
		Assert.Equal("executable", File.ReadAllText(Path.Combine(allUsers, "Eltador", "EltadorVW2026.vwlibrary", "Contents", "MacOS", "EltadorVW2026")));

		// Default unregistration parameters remove the all-users copy.
		registration.Unregister(new PluginUnregistrationParameters(sandbox.Resolver));

		Assert.False(Directory.Exists(Path.Combine(allUsers, "Eltador")));
		// Deleting the copy leaves the package's own executable in place.
		Assert.True(File.Exists(Path.Combine(library, "MacOS", "EltadorVW2026")));
	}

	[Fact]
	public void Vectorworks_MacDetection_TurnsTheVersionIntoTheYear()
	{
		using var sandbox = new Sandbox();
		string vectorworks = sandbox.Application("Vectorworks 2026", "Vectorworks", "31.0.2 (765432)");
		sandbox.Application("Vectorworks 2023", "Vectorworks", "28.0.1 (654321)");
		sandbox.Application("Vectorworks 2026", "Vectorworks Viewer", "31.0.2");

		// Version 31.0.2 is reported as 2026; the release 28 install and the Viewer bundle are not
		// reported.
		Assert.Equal([new DetectedCadInstallation("Vectorworks", "2026", vectorworks)], new Vectorworks.MacDetection(sandbox.Logger).FindInstalledCads());
	}

	[Fact]
	public void Sketchup_MacDetection_KeepsSketchUpFromVersion21()
	{
		using var sandbox = new Sandbox();
		string sketchup = sandbox.Application("SketchUp 2024", "SketchUp", "24.0.553");
		sandbox.Application("SketchUp 2020", "SketchUp", "20.0.363");
		sandbox.Application("SketchUp 2024", "LayOut", "24.0.553");

		// Version 24.0.553 is kept as written; version 20 and the other bundle in the same folder
		// are not reported.
		Assert.Equal([new DetectedCadInstallation("SketchUp", "24.0.553", sketchup)], new Sketchup.MacDetection(sandbox.Logger).FindInstalledCads());
	}
}
