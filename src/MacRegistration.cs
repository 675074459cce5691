/*
 * Edits Archicad's per-user preference plists on macOS to add or remove the plugin's entry in the
 * Add-On Manager Include list. For each user home, supported plists under Library/Preferences are
 * found by file name, parsed, changed in memory by a register or unregister action, and saved back
 * as XML. Register first strips existing plugin entries from every user and only then adds one.
 * The Include Number value is kept equal to the highest add-on id that remains.
 */
using System.Text.RegularExpressions;
using Claunia.PropertyList;
using Eltador.FileSystem;
using Eltador.PluginRegistration.Logging;

namespace Eltador.PluginRegistration;

public static partial class Archicad
{
	public class MacRegistration : IPluginRegistration
	{
		public readonly record struct ArchicadPluginRegistrationArgs
		{
			public int MajorVersion { get; }

			public string ApplicationPath { get; }

			public string NativePluginPath { get; }

			public string ManagedPluginPath { get; }

			/// <summary>
			/// Both plugin folders are resolved for the given major version, and the null-forgiving
			/// operator assumes the resolver returns a path for it.
			/// </summary>
			public ArchicadPluginRegistrationArgs(NSDictionary config, int majorVersion, string applicationPath, IPathResolver pathResolver)
			{
				ApplicationPath = applicationPath;
				MajorVersion = majorVersion;
				NativePluginPath = pathResolver.GetArchicadNativeFolder(majorVersion)!;
				ManagedPluginPath = pathResolver.GetArchicadPluginFolder(majorVersion)!;
			}

			public string[] GetNativeFiles() =>
				[$"Eltador.Archicad.Plugin.Host{MajorVersion}.apx"];
		}

		public static int[] SupportedVersions { get; } = [27, 28, 29];

		private static bool RunningAsAdmin { get; } = new ApplicationPrivilegeElevationCheck().IsAdmin;
		/// <summary>
		/// Example: "com.graphisoft.AC-ARM 28.0.0 R1.plist" matches with group "28". A name with no
		/// space and number right after AC, or AC-ARM, does not match.
		/// </summary>
		private static readonly Regex PListRegex = new(@"^com\.graphisoft\.AC(?:-ARM)? (\d+).*\.plist$");

		private readonly IFileSystemProvider _fileSystemProvider;
		private readonly ILogger _logger;

		public MacRegistration(IFileSystemProvider fileSystemProvider, ILogger logger)
		{
			_fileSystemProvider = new FileSystemProviderLoggingProxy(fileSystemProvider, logger);
			_logger = logger;

			// We're assigning a preprocessor here because the replace string expects to receive the path as ~/[...]. Because the path doesn't appear until we're parsing the plist, we can't use the replace action.
			PropertyListParser.SetValuePreprocessor<string>(UnsupportedCharacterReplacement.ApplyAll, ValuePreprocessor.Type.String);
		}

		public void Register(PluginRegistrationParameters parameters)
		{
			_logger.LogInformation("Registering Archicad... " +
				(parameters.ShouldRegisterForAllUsers ? "<AllUsers>" : "<PerUser>") +
				" for versions " + string.Join(", ", SupportedVersions));

			// Always unregistering first ensures we don't get multiple versions of the plugin in the list.
			ApplyToAllConfigs(true, UnregisterArchicadPluginsForUser);

			// Registration then visits only the current user unless all users were requested,
			// while the cleanup above always walks every user's preferences.
			ApplyToAllConfigs(parameters.ShouldRegisterForAllUsers, (v, p, d) => RegisterArchicadPluginsForUser(v, p, d, parameters));
			_logger.LogInformation("Registering Archicad finished.");
		}

		public void Unregister(PluginUnregistrationParameters parameters)
		{
			_logger.LogInformation("Unregistering Archicad... " +
				(parameters.UnregisterCurrentUserOnly ? "<PerUser>" : "<AllUsers>") + ".");

			ApplyToAllConfigs(!parameters.UnregisterCurrentUserOnly, UnregisterArchicadPluginsForUser);

			_logger.LogInformation("Unregistering Archicad finished.");
		}

		/// <summary>
		/// Runs the action once for each supported plist of the selected users, then saves the
		/// edited dictionary. In current-user mode any failure throws. In all-users mode it throws
		/// only when no user succeeded.
		/// </summary>
		private void ApplyToAllConfigs(bool shouldApplyToAllUsers, Action<int, string, NSDictionary> registrationAction)
		{
			// Return value indicates success.
			bool ApplyToUserProfileDir(string userProfileDir, string userName)
			{
				try
				{
					// A home without a Preferences folder counts as a failure, but a folder
					// holding no matching plist counts as a success.
					var pListDir = Path.Combine(userProfileDir, "Library", "Preferences");
					if (!_fileSystemProvider.DirectoryExists(pListDir))
						return false;

					foreach ((int version, string file) in GetPListFiles(pListDir))
					{
						var rootDictionary = (NSDictionary)PropertyListParser.Parse(_fileSystemProvider.ReadAllBytes(file))!;

						registrationAction(version, file, rootDictionary);

						using var stream = _fileSystemProvider.OpenWrite(file);
						PropertyListParser.SaveAsXml(rootDictionary, stream);
						// Truncating at the final position drops leftover bytes when the new XML
						// is shorter than the file's earlier content and the stream kept that
						// content.
						stream.SetLength(stream.Position);
					}
				}
				catch (Exception e)
				{
					var failure = new FailedUserRegistrationException(
						$"Failed Archicad (un)registration for {userName}", e, userName);

					_logger.LogException(failure);

					// Failures for other users are logged and swallowed. A failure in the account
					// that runs the process is rethrown, which also ends an all-users pass.
					if (userName.Equals(Environment.UserName, StringComparison.InvariantCultureIgnoreCase))
						throw failure;

					return false;
				}

				return true;
			}

			if (!shouldApplyToAllUsers)
			{
				var userInfo = MacTools.UserInfo.CurrentUser;
				if (!ApplyToUserProfileDir(userInfo.HomeDir, userInfo.Name))
					throw new FailedUserRegistrationException(
						"Failed to (un)register Archicad for the current user.", Environment.UserName);
				return;
			}

			// We only want to throw an exception if we've failed to register for *every* user. It's fine if we fail to register for some users.
			bool anySuccess = false;
			foreach (var userInfo in MacTools.GetAllUsers())
				if (ApplyToUserProfileDir(userInfo.HomeDir, userInfo.Name))
					anySuccess = true;

			if (!anySuccess)
				throw new FailedAllUserRegistrationException(
					"Failed to (un)register Archicad for any user.");
		}

		/// <summary>
		/// The wildcard narrows the listing and the regex extracts the major version. The anchored
		/// match is the whole file name, so it is joined back onto the folder, and unsupported
		/// versions are dropped last.
		/// </summary>
		private IEnumerable<(int version, string path)> GetPListFiles(string preferencesDirectory) =>
			_fileSystemProvider.EnumerateFiles(preferencesDirectory, "com.graphisoft.*.plist", SearchOption.TopDirectoryOnly)
			   .Select(f => PListRegex.Match(Path.GetFileName(f)))
			   .Where(m => m.Success)
			   .Select(m => (int.Parse(m.Groups[1].Value), Path.Combine(preferencesDirectory, m.Value)))
			   .Where(x => SupportedVersions.Contains(x.Item1));



		private void RegisterArchicadPluginsForUser(int version, string path, NSDictionary rootDictionary, PluginRegistrationParameters parameters)
		{
			_logger.LogInformation($"Trying to register version {version} in '{path}'...");

			var addOnFolder = rootDictionary.GetOrCreateFolder(ArchicadConstants.AddonManagerKeyName);
			var includeFolder = addOnFolder.GetOrCreateFolder(ArchicadConstants.IncludeKeyName);

			var existingIds = ArchicadAddon.GetIds(includeFolder.Keys);
			// Picks the smallest positive id not yet used: with ids 1, 2 and 4, the range 1 to 4
			// yields 3. The range holds one more candidate than there are ids, so a free id always
			// exists.
			int addonId = Enumerable.Range(1, existingIds.Count + 1).First(x => !existingIds.Contains(x));

			string includePath = "lan.null2://" + Path.Combine(parameters.PathResolver.GetArchicadNativeFolder(version)!, $"Eltador.Archicad.Plugin.Host{version}.bundle");
			includeFolder[$"#{addonId}."] = new NSString(includePath);

			existingIds.Add(addonId);
			// Include Number becomes the highest id after the addition, so ids 1, 2, 3 and 4 give
			// 4. Gaps left by earlier removals are filled before new ids are used.
			int includeCount = existingIds.Max();

			includeFolder[ArchicadConstants.NumberOfAddonsValueName] = new NSNumber(includeCount);

			_logger.LogInformation($"Registered version {version} in '{path}'.");
		}

		private void UnregisterArchicadPluginsForUser(int version, string path, NSDictionary rootDictionary)
		{
			_logger.LogInformation($"Trying to unregister version {version} in '{path}'...");
			// A plist lacking either folder gets no edits here, though the caller still writes it
			// back.
			if (!rootDictionary.TryGetFolder(ArchicadConstants.AddonManagerKeyName, out var addOnFolder))
			{
				_logger.LogError("Unable to get the folder for Add-On Manager key in rootDictionary.");
				return;
			}
			if (!addOnFolder.TryGetFolder(ArchicadConstants.IncludeKeyName, out var includeFolder))
			{
				_logger.LogError("Unable to get the folder for Include key in rootDictionary.");
				return;
			}

			// Holds the highest id among entries that stay, so Include Number ends at 0 when every
			// identified entry was removed.
			int maxAddonId = 0;

			foreach (string key in includeFolder.Keys)
			{
				var addonId = ArchicadAddon.GetId(key);
				if (addonId == null)
				{
					_logger.LogWarning($"No addonId found for {key} key.");
					continue;
				}

				var value = (includeFolder[key] as NSString)?.Content;

				// Matching ignores case. Example: with #1 another add-on, #2 ours and #3 another,
				// #2 is removed and Include Number stays 3.
				if (value != null && value.Contains("eltador.archicad.plugin", StringComparison.InvariantCultureIgnoreCase))
				{
					includeFolder.Remove(key);
					continue;
				}

				maxAddonId = Math.Max(maxAddonId, addonId.Value);
				_logger.LogDebug(value == null
					? $"No value found for '{key}'."
					: $"'{key}' value does not contain eltador.archicad.plugin string.");
			}
			includeFolder[ArchicadConstants.NumberOfAddonsValueName] = new NSNumber(maxAddonId);
			_logger.LogInformation($"Unregistered version {version} in '{path}'.");
		}
	}
}
