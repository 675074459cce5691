/*
 * Archicad on Windows, driven as Program.GetPlugins creates it with only the registry swapped for
 * the in-memory stand-in; the elevation check is set by the test to choose the route.
 */
using Eltador.Registry;
using Microsoft.Win32;

namespace Eltador.PluginRegistration.Tests;

public class WindowsArchicadTests
{
	/// <summary>
	/// Fixed answers for the elevation check; passed as the type argument of
	/// WindowsRegistrationBase, they choose the per-hive or the elevated route without querying the
	/// process.
	/// </summary>
	public class NotElevated : IApplicationPrivilegeElevationCheck
	{
		public bool IsAdmin => false;
	}

	public class Elevated : IApplicationPrivilegeElevationCheck
	{
		public bool IsAdmin => true;
	}

	/// <summary>
	/// The Add-On Manager key of one release 28 install; Include below it holds the "#n." entries
	/// and "Include Number".
	/// </summary>
	private const string AddOnManager = @"Software\GRAPHISOFT\ARCHICAD\Archicad 28.0.0 INT R1\Add-On Manager";
	private const string Include = AddOnManager + @"\Include";

	/// <summary>
	/// CreateSubKey opens the key if it exists and creates it otherwise, so one helper both seeds
	/// keys and reads them back.
	/// </summary>
	private static IRegistryKey Key(IRegistryKey root, string path) => root.CreateSubKey(path);

	[Fact]
	public void Register_PerUser_AddsOneEntryWithTheLowestFreeIdAndUnregisterRemovesIt()
	{
		using var sandbox = new Sandbox();
		var registry = new InMemoryRegistryProvider();
		Key(registry.GetUsers(), "S-1-5-21-1001");
		var include = Key(registry.GetCurrentUser(), Include);
		// #1. and #3. are taken, so #2. is the lowest free id.
		include.SetValue("#1.", "lan.flat:///C:/Other/First.apx", RegistryValueKind.String);
		include.SetValue("#3.", "lan.flat:///C:/Other/Third.apx", RegistryValueKind.String);
		Key(registry.GetCurrentUser(), AddOnManager).SetValue("Default Location", @"D:\AddOns", RegistryValueKind.String);
		var archicad = new Archicad.WindowsRegistrationBase<NotElevated>(registry, sandbox.Logger);
		var parameters = new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: false);

		// Registering twice still leaves a single entry, so a repeat run does not add a second
		// one.
		archicad.Register(parameters);
		archicad.Register(parameters);

		string expected = "lan.flat:///" + Path.Combine(sandbox.Bin, "Eltador.Archicad.Plugin.Host28.apx").Replace('\\', '/');
		Assert.Equal(["#1.", "#2.", "#3.", "Include Number"], include.GetValueNames().Order());
		Assert.Equal(expected, include.GetValue("#2."));
		// Include Number is the highest id, stored as a string.
		Assert.Equal("3", include.GetValue("Include Number"));
		var addOnManager = Key(registry.GetCurrentUser(), AddOnManager);
		// The existing Default Location is kept, and Use Default Location is set to the integer 1.
		Assert.Equal(@"D:\AddOns", addOnManager.GetValue("Default Location"));
		Assert.Equal(1, addOnManager.GetValue("Use Default Location"));

		// Removing #2. leaves #3. as the highest id, so Include Number stays "3".
		archicad.Unregister(new PluginUnregistrationParameters(sandbox.Resolver));

		Assert.Equal(["#1.", "#3.", "Include Number"], include.GetValueNames().Order());
		Assert.Equal("3", include.GetValue("Include Number"));
	}

	[Fact]
	public void Unregister_SetsIncludeNumberToTheHighestIdThatStays()
	{
		using var sandbox = new Sandbox();
		var registry = new InMemoryRegistryProvider();
		// Another user's hive holds an old release 27 host entry at #4., in upper case, and a
		// foreign entry at #2.
		var include = Key(registry.GetUsers(), @"S-1-5-21-1001\" + Include);
		include.SetValue("#4.", @"lan.flat:///C:/Old/ELTADOR.ARCHICAD.PLUGIN.HOST27.apx", RegistryValueKind.String);
		include.SetValue("#2.", "lan.flat:///C:/Other/Second.apx", RegistryValueKind.String);
		var ours = Key(registry.GetCurrentUser(), Include);
		// The current user's hive holds an old release 28 host entry as its only entry.
		ours.SetValue("#1.", "lan.flat:///C:/Old/Eltador.Archicad.Plugin.Host28.apx", RegistryValueKind.String);
		ours.SetValue("Include Number", "1", RegistryValueKind.String);

		// Default parameters cover every hive; host entries are removed whatever their case,
		// folder or release number.
		new Archicad.WindowsRegistrationBase<NotElevated>(registry, sandbox.Logger).Unregister(new PluginUnregistrationParameters(sandbox.Resolver));

		Assert.Equal(["#2.", "Include Number"], include.GetValueNames().Order());
		// With #4. gone the highest id left is 2; in the emptied current-user key Include Number
		// drops to "0".
		Assert.Equal("2", include.GetValue("Include Number"));
		Assert.Equal(["Include Number"], ours.GetValueNames());
		Assert.Equal("0", ours.GetValue("Include Number"));
	}

	[Fact]
	public void Register_AllUsersNotElevated_WritesEveryUserHiveAndFailsWhenNoneIsHandled()
	{
		using var sandbox = new Sandbox();
		var registry = new InMemoryRegistryProvider();
		var first = Key(registry.GetUsers(), @"S-1-5-21-1001\" + Include);
		var second = Key(registry.GetUsers(), @"S-1-5-21-1002\" + Include);
		var archicad = new Archicad.WindowsRegistrationBase<NotElevated>(registry, sandbox.Logger);

		// Without elevation an all-users run writes a #1. entry into each user hive.
		archicad.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: true));

		Assert.All([first, second], include => Assert.EndsWith("/Eltador.Archicad.Plugin.Host28.apx", (string)include.GetValue("#1.")!));
		// With no user hive at all nothing is handled, and the all-users run throws.
		var noUsers = new Archicad.WindowsRegistrationBase<NotElevated>(new InMemoryRegistryProvider(), sandbox.Logger);
		Assert.Throws<FailedAllUserRegistrationException>(() => noUsers.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: true)));
	}

	[Fact]
	public void Register_Elevated_InstallsIntoTheAddOnsFolderOfEachInstallationAndUnregisterRemovesIt()
	{
		using var sandbox = new Sandbox();
		// The package holds the native host, a managed dll and a nested runtimes folder.
		sandbox.WriteFile("native", "bin", "Eltador.Archicad.Plugin.Host28.apx");
		sandbox.WriteFile("managed", "bin", "Eltador.Archicad.Plugin.dll");
		sandbox.WriteFile("runtime", "bin", "runtimes", "osx", "native", "libhost.dylib");
		string installation = sandbox.Folder("GRAPHISOFT", "Archicad 28");
		var registry = new InMemoryRegistryProvider();
		Key(registry.GetUsers(), "S-1-5-21-1001");
		Key(registry.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT SE\Archicad 28.0.0 INT").SetValue("Location", installation, RegistryValueKind.String);
		var archicad = new Archicad.WindowsRegistrationBase<Elevated>(registry, sandbox.Logger);

		// Elevated, the all-users run copies the whole package, nested folders included, into
		// Add-Ons/Eltador of the installation named by Location, and logs it as an all-user
		// add-on.
		archicad.Register(new PluginRegistrationParameters(sandbox.Resolver, ShouldRegisterForAllUsers: true));

		string eltador = Path.Combine(installation, "Add-Ons", "Eltador");
		Assert.Equal("native", File.ReadAllText(Path.Combine(eltador, "Eltador.Archicad.Plugin.Host28.apx")));
		Assert.Equal("managed", File.ReadAllText(Path.Combine(eltador, "Eltador.Archicad.Plugin.dll")));
		Assert.True(File.Exists(Path.Combine(eltador, "runtimes", "osx", "native", "libhost.dylib")));
		Assert.Contains("Information | Registered Eltador Archicad 28.0.0 INT as an All-User Addon", sandbox.Logger.Lines);

		// Unregister deletes the Add-Ons/Eltador folder.
		archicad.Unregister(new PluginUnregistrationParameters(sandbox.Resolver));

		Assert.False(Directory.Exists(eltador));
	}

	[Fact]
	public void WindowsDetection_ReadsThreeSourcesAndMergesEntriesOfOneExecutable()
	{
		using var sandbox = new Sandbox();
		// Only the release 28 folder contains Archicad.exe; WriteFile returns the file's path, so
		// GetDirectoryName yields its folder.
		string first = Path.GetDirectoryName(sandbox.WriteFile("", "Archicad 28", "Archicad.exe"))!;
		string second = sandbox.Folder("Archicad 27");
		string unsupported = sandbox.Folder("Archicad 26");
		var registry = new InMemoryRegistryProvider();
		var installers = Key(registry.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT Installers\ARCHICAD");
		// Release 28 points at its own folder, while the release 26 and Start Edition entries
		// share another folder; neither of those two is reported.
		Key(installers, "Archicad 28.0.0 INT R1").SetValue("InstallLocation", first, RegistryValueKind.String);
		Key(installers, "Archicad 26.0.0 INT").SetValue("InstallLocation", unsupported, RegistryValueKind.String);
		Key(installers, "Archicad Start Edition").SetValue("InstallLocation", unsupported, RegistryValueKind.String);
		// The machine key names the same executable with a fourth component, so both release 28
		// entries merge into one with version 28.0.0.3001.
		Key(registry.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT SE\Archicad 28.0.0.3001").SetValue("Location", Path.Combine(first, "Archicad.exe"), RegistryValueKind.String);
		var user = Key(registry.GetCurrentUser(), @"SOFTWARE\GRAPHISOFT\Archicad\Archicad 27.1");
		// The current user's key gives the 27.1 folder as its default value and its own add-on
		// folder through Actual Path.
		user.SetValue("", second, RegistryValueKind.String);
		Key(user, "Add-On Manager").SetValue("Actual Path", "D:\\Shared Add-Ons", RegistryValueKind.String);
		var detection = new Archicad.WindowsDetection(registry, sandbox.Logger);

		// The 27.1 executable path is its folder plus Archicad.exe, although no such file was
		// written.
		Assert.Equal(
			[new("Archicad", "28.0.0.3001", Path.Combine(first, "Archicad.exe")), new DetectedCadInstallation("Archicad", "27.1", Path.Combine(second, "Archicad.exe"))],
			detection.FindInstalledCads());
		// Release 28 gets an Add-Ons folder inside its install folder, created by the detection,
		// and 27.1 keeps its Actual Path; release 26 gets no Add-Ons folder.
		Assert.Equal([Path.Combine(first, "Add-Ons"), "D:\\Shared Add-Ons"], detection.GetOrInitArchicadInstallations().Select(i => i.AddOnPath.Path));
		Assert.True(Directory.Exists(Path.Combine(first, "Add-Ons")));
		Assert.False(Directory.Exists(Path.Combine(unsupported, "Add-Ons")));
	}

	[Fact]
	public void WindowsDetection_RefusesToMergeEntriesWithDifferentAddOnFolders()
	{
		using var sandbox = new Sandbox();
		string installation = sandbox.Folder("Archicad 28");
		var registry = new InMemoryRegistryProvider();
		Key(registry.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT Installers\ARCHICAD\Archicad 28.0.0").SetValue("InstallLocation", installation, RegistryValueKind.String);
		// No Archicad.exe exists, so this entry finds no install folder and hence no Add-Ons folder.
		Key(registry.GetLocalMachine(), @"SOFTWARE\GRAPHISOFT SE\Archicad 28.0.0").SetValue("Location", Path.Combine(installation, "Archicad.exe"), RegistryValueKind.String);

		// Both entries name the same executable but disagree on the add-on folder, so the
		// detection throws instead of picking one.
		Assert.Throws<InvalidOperationException>(() => new Archicad.WindowsDetection(registry, sandbox.Logger).FindInstalledCads());
	}

	[Fact]
	public void MergeVersions_KeepsAgreeingPartsAndTheLeftOfConflictingOnes()
	{
		var logger = new ListLogger();
		var parser = new ArchicadVersionParser(logger);
		// Both spellings of the prefix parse, while 28..1 fails because its middle component is
		// empty.
		Assert.True(parser.TryParse("Archicad 28.0.1 INT", out var left));
		Assert.True(parser.TryParse("ARCHICAD 28.0.1.5000", out var right));
		Assert.True(parser.TryParse("Archicad 27.0.1", out var other));
		Assert.False(parser.TryParse("Archicad 28..1", out _));

		// The versions agree on 28.0.1 and the right one adds 5000, giving 28.0.1.5000; the prefix
		// matches the left's and the full version is the right's.
		var merged = ArchicadVersionParser.MergeVersions(left, right, logger);
		Assert.Equal([28, 0, 1, 5000], merged.Version);
		Assert.Equal(("Archicad", "28.0.1.5000"), (merged.Prefix, merged.FullVersion));

		// Conflicting components keep the left one, so the later components stay at their positions.
		Assert.Equal([28, 0, 1], ArchicadVersionParser.MergeVersions(left, other, logger).Version);
		// The major conflict, 28 against 27, is logged as a warning.
		Assert.Contains(logger.Lines, line => line.StartsWith("Warning | Reported major versions differ"));
		Assert.True(parser.TryParse("Archicad 28.2.1", out var update));
		// Minor 0 against 2 conflicts as well, so the left's components and its full version
		// "28.0.1 INT" are kept.
		var mergedMinor = ArchicadVersionParser.MergeVersions(left, update, logger);
		Assert.Equal([28, 0, 1], mergedMinor.Version);
		Assert.Equal("28.0.1 INT", mergedMinor.FullVersion);
	}
}
