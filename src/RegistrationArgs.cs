/*
 * Holds the parsed command-line options and builds them from the argument array. Exactly one
 * resolver is kept: each of the three package-source flags replaces any earlier resolver and
 * package directory, so the last one given wins. The other flags are plain switches, except
 * --remote-logger, which also takes a value.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Eltador.Core;

namespace Eltador.PluginRegistration;

public record RegistrationArgs(
	IPathResolver Resolver,
	string BaseDirectory,
	bool AllUsers,
	bool UnregisterOnly,
	string? RemoteLoggerName)
{
	public static bool TryParse(string[] args, [NotNullWhen(true)] out RegistrationArgs? registrationArgs)
	{
		IPathResolver? resolver = null;
		var packageDirectory = ".";
		var allUsers = false;
		var unregisterOnly = false;
		string? remoteLogger = null;

		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i])
			{
				case "--nuget" when i + 1 < args.Length:
					// Value flags read the following argument and advance i past it, so the loop
					// does not treat the value as a flag.
					packageDirectory = args[++i];
					resolver = new NugetPackagePathResolver(packageDirectory, isPortableBuild: false);
					break;
				case "--nuget-portable" when i + 1 < args.Length:
					packageDirectory = args[++i];
					resolver = new NugetPackagePathResolver(packageDirectory, isPortableBuild: true);
					break;
				case "--local-repo" when i + 1 < args.Length:
					packageDirectory = args[++i];
					resolver = new LocalRepositoryPathResolver(packageDirectory, BuildMode.Configuration);
					break;
				case "--remote-logger" when i + 1 < args.Length:
					remoteLogger = args[++i];
					break;
				case "--all-users":
					allUsers = true;
					break;
				case "--unregister":
					unregisterOnly = true;
					break;
				default:
					// Any unrecognised token, including a stray value or a value flag missing its value,
					// fails the whole parse.
					registrationArgs = null;
					return false;
			}
		}

		// A command line with only --remote-logger, --all-users or --unregister ends up here and
		// fails.
		if (resolver is null)
		{
			// Package directory not provided
			registrationArgs = null;
			return false;
		}

		// BaseDirectory is made absolute against the working directory, while the resolver was
		// given the raw string; for example, "pkgs" run from C:\work becomes C:\work\pkgs.
		registrationArgs = new RegistrationArgs(
			Resolver: resolver,
			BaseDirectory: Path.GetFullPath(packageDirectory),
			AllUsers: allUsers,
			UnregisterOnly: unregisterOnly,
			RemoteLoggerName: remoteLogger);
		return true;
	}
}
