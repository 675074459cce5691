/*
 * The command line, the package folder resolvers and Main as it runs on this system, where
 * Program.GetPlugins picks no host.
 */
namespace Eltador.PluginRegistration.Tests;

public class ProgramTests
{
	[Fact]
	public void TryParse_ReadsEveryFlagAndTheLastSourceWins()
	{
		// Three sources are given and --nuget comes last, so it wins: the resolver is not portable
		// and hands out "packages" itself instead of a runtimes subfolder.
		Assert.True(RegistrationArgs.TryParse(
			["--local-repo", "repo", "--all-users", "--nuget-portable", "portable", "--unregister", "--remote-logger", "pipe", "--nuget", "packages"],
			out var args));

		Assert.IsType<NugetPackagePathResolver>(args.Resolver);
		Assert.Equal("packages", args.Resolver.GetVectorworksPluginFolder());
		// BaseDirectory is the full path of the winning source, resolved against the current
		// directory.
		Assert.Equal(Path.GetFullPath("packages"), args.BaseDirectory);
		Assert.True(args.AllUsers);
		Assert.True(args.UnregisterOnly);
		Assert.Equal("pipe", args.RemoteLoggerName);

		// With --nuget-portable last the portable resolver wins, and flags that are left out stay
		// false or null.
		Assert.True(RegistrationArgs.TryParse(["--nuget", "packages", "--nuget-portable", "portable"], out args));
		Assert.Equal(Path.Combine("portable", "runtimes", "osx", "native"), args.Resolver.GetVectorworksPluginFolder());
		Assert.False(args.AllUsers || args.UnregisterOnly || args.RemoteLoggerName != null);

		Assert.True(RegistrationArgs.TryParse(["--nuget", "packages", "--local-repo", "repo"], out args));
		Assert.IsType<LocalRepositoryPathResolver>(args.Resolver);
	}

	/// <summary>
	/// Fails on an unknown flag, on flags with no source, and on --remote-logger with no value
	/// after it; args is null whenever parsing fails.
	/// </summary>
	[Theory]
	[InlineData("--nuget", "packages", "--verbose")]
	[InlineData("--all-users", "--unregister")]
	[InlineData("--nuget", "packages", "--remote-logger")]
	public void TryParse_FailsOnAnUnknownTokenAMissingValueOrWithoutSource(params string[] arguments)
	{
		Assert.False(RegistrationArgs.TryParse(arguments, out var args));
		Assert.Null(args);
	}

	[Fact]
	public void NugetPackagePathResolver_MovesNativeFoldersOfPortableBuildsUnderRuntimes()
	{
		// Without a portable build every getter returns the package folder, whatever version is
		// asked for.
		var installed = new NugetPackagePathResolver("pkg", isPortableBuild: false);
		Assert.All([installed.GetArchicadNativeFolder(28), installed.GetArchicadPluginFolder(28), installed.GetRevitPluginFolder(2025),
			installed.GetRhinoPluginFolder(8), installed.GetSketchupPluginFolder(), installed.GetVectorworksPluginFolder(),
			installed.GetVectorworksNativePluginFolder()], folder => Assert.Equal("pkg", folder));

		// A portable build moves the Archicad native, SketchUp and Vectorworks plugin folders
		// under runtimes/osx/native, while the Archicad plugin, Rhino and Vectorworks native
		// folders stay at the root.
		var portable = new NugetPackagePathResolver("pkg", isPortableBuild: true);
		string native = Path.Combine("pkg", "runtimes", "osx", "native");
		Assert.Equal(native, portable.GetArchicadNativeFolder(28));
		Assert.Equal(native, portable.GetSketchupPluginFolder());
		Assert.Equal(native, portable.GetVectorworksPluginFolder());
		Assert.Equal("pkg", portable.GetArchicadPluginFolder(28));
		Assert.Equal("pkg", portable.GetRhinoPluginFolder(8));
		Assert.Equal("pkg", portable.GetVectorworksNativePluginFolder());
	}

	[Theory]
	[InlineData(2024, "net48")]
	[InlineData(2026, "net8.0-windows")]
	[InlineData(2027, "net10.0-windows")]
	public void LocalRepositoryPathResolver_PicksTheRevitFrameworkByVersion(int version, string framework)
	{
		// The configuration goes after the project's bin folder, and after the version folder for
		// Revit and Rhino; Revit 2024 maps to net48, 2026 to net8.0-windows and 2027 to
		// net10.0-windows.
		var resolver = new LocalRepositoryPathResolver("repo", "Release");

		Assert.Equal(Path.Combine("repo", "Source", "CAD", "Eltador.Revit.Plugin", "bin", $"Revit{version}", "Release", framework), resolver.GetRevitPluginFolder(version));
		Assert.Equal(Path.Combine("repo", "Source", "CAD", "Eltador.Rhino.Plugin", "bin", "Rhino8", "Release", "net48"), resolver.GetRhinoPluginFolder(8));
		Assert.Equal(Path.Combine("repo", "Source", "CAD", "Eltador.Archicad.Plugin", "bin", "Release", "net10.0"), resolver.GetArchicadPluginFolder(28));
		Assert.Equal(Path.Combine("repo", "Source", "CAD", "Eltador.Vectorworks.Plugin", "bin", "Release", "net10.0"), resolver.GetVectorworksPluginFolder());
		// Native hosts are built under Native/out/build/osx, with the configuration after each
		// host's folder.
		string nativeBuild = Path.Combine("repo", "Source", "CAD", "Native", "out", "build", "osx");
		Assert.Equal(Path.Combine(nativeBuild, "Eltador.Archicad.Plugin.Host", "Release"), resolver.GetArchicadNativeFolder(28));
		Assert.Equal(Path.Combine(nativeBuild, "Eltador.Sketchup.Plugin.Host", "Release"), resolver.GetSketchupPluginFolder());
		Assert.Equal(Path.Combine(nativeBuild, "Eltador.Vectorworks.Plugin.Host", "Release"), resolver.GetVectorworksNativePluginFolder());
	}

	[Fact]
	public void Main_RegistersWithNoHostOnThisSystemAndFailsOnABadArgument()
	{
		using var sandbox = new Sandbox();
		var output = new StringWriter();
		// Console.Out is swapped for a StringWriter so Main's log lines can be read, and restored
		// in finally even when an assertion fails.
		var console = Console.Out;
		Console.SetOut(output);
		try
		{
			// Main returns 0 after registering no host at all.
			Assert.Equal(0, Program.Main(["--nuget", sandbox.Bin]));
			Assert.Contains("| Information | All plugins have been registered successfully.", output.ToString());

			// A bad token makes Main return 1 and log the arguments joined by spaces; the writer
			// holds the output of both runs, so Contains searches both.
			Assert.Equal(1, Program.Main(["--nuget", sandbox.Bin, "--bogus"]));
			Assert.Contains($"| Error | Parsing of registration arguments (--nuget {sandbox.Bin} --bogus) failed.", output.ToString());
		}
		finally
		{
			Console.SetOut(console);
		}
	}
}
