/*
 * Runs macOS command-line tools and turns their text output into property-list dictionaries or
 * user records. Both queries go through ExecuteAndReturnStandardOutput, which blocks until the
 * tool exits and throws when the exit code is nonzero. Application listings are parsed from XML
 * and lose bundles in the trash. User listings are split into key/value blocks and reduced to
 * regular accounts. The static constructor registers a string preprocessor with the property-list
 * parser before any member of this class runs.
 */
using System.Diagnostics;
using System.Globalization;

// Avoid a ambiguous reference compilation error, use an alias for the 'PropertyList' namespaces.
using NSArray = Claunia.PropertyList.NSArray;
using NSDictionary = Claunia.PropertyList.NSDictionary;
using NSObject = Claunia.PropertyList.NSObject;
using NSString = Claunia.PropertyList.NSString;
using PropertyListParser = Claunia.PropertyList.PropertyListParser;
using ValuePreprocessor = Claunia.PropertyList.ValuePreprocessor;
using XmlPropertyListParser = Claunia.PropertyList.XmlPropertyListParser;

namespace Eltador.PluginRegistration
{
    internal static class MacTools
    {
        /// <summary>
        /// Runs once, before first use of the class, so the preprocessor is already registered when
        /// ListApplications parses output.
        /// </summary>
        static MacTools()
        {
            PropertyListParser.SetValuePreprocessor<string>(UnsupportedCharacterReplacement.ApplyAll, ValuePreprocessor.Type.Always);
        }

        public static IEnumerable<NSDictionary> ListApplications(ILogger logger)
        {
            // Note: We need "-timeout 0" because the default internal system_profiler timeout seems to be only ~3s.
            // The root cause of the timeout is probably that "-detailLevel full" returns a huge document with 1s processing time.
            // So we don't want "-detailLevel full".
            var plistContent = ExecuteAndReturnStandardOutput(new ProcessStartInfo(
                "system_profiler", "SPApplicationsDataType -xml -detailLevel mini -timeout 0"));

            // Caps logged output at 10,000 characters; a 3,000-character output is logged whole,
            // while a 50,000-character one keeps only its first 10,000.
            string GetTruncatedContent() => plistContent[..Math.Min(plistContent.Length, 10_000)];

            // Needs a top-level array whose first element is a dictionary. A null parse result, an
            // empty array or any other shape fails the pattern, is logged, and yields an empty
            // sequence instead of throwing.
            if (XmlPropertyListParser.ParseString(plistContent) is not NSArray nsArray || nsArray.Count == 0 || nsArray[0] is not NSDictionary nsDictionary)
            {
                logger.LogError("system_profiler output had unexpected structure. Output was:\n" + GetTruncatedContent());
                return [];
            }

            if (!nsDictionary.TryGetValue("_items", out var nsItems) || nsItems is not NSArray applications)
            {
                logger.LogError("system_profiler output did not contain '_items'. Output was:\n" + GetTruncatedContent());
                return [];
            }

            // Cast throws InvalidCastException during enumeration if an item is not a dictionary.
            // The query is lazy, so casting and filtering rerun each time the caller enumerates
            // the result.
            return applications.Cast<NSDictionary>()
                .Where(application =>
                {
                    // Filter out application bundles inside the trash folder.
                    if (application.TryGetValue("path", out var nsPath) && nsPath is NSString path
                        && path.Content.Contains("/.Trash/"))
                    {
                        return false;
                    }

                    return true;
                });
        }

        internal static string ExecuteAndReturnStandardOutput(ProcessStartInfo processStartInfo)
        {
            processStartInfo.CreateNoWindow = true;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            using var process = Process.Start(processStartInfo)!;
            // Both pipes are drained concurrently before waiting. If the child filled one pipe
            // while the other was being read, it would block, and WaitForExit would never return.
            var readOutputTask = process.StandardOutput.ReadToEndAsync();
            var readErrorTask = process.StandardError.ReadToEndAsync();
            process.WaitForExit();

            // On failure, the captured error text becomes the exception message, and any standard
            // output is discarded.
            if (process.ExitCode is not 0)
            {
                throw new ApplicationException(readErrorTask.ConfigureAwait(false).GetAwaiter().GetResult());
            }

            return readOutputTask.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Retrieves all user accounts on the current Mac (by querying the undocumented `dscacheutil` command).
        /// </summary>
        public static IEnumerable<UserInfo> GetAllUsers()
        {
            return ParseAllUsers(ExecuteAndReturnStandardOutput(new ProcessStartInfo("dscacheutil", "-q user")));
        }

        internal static IEnumerable<UserInfo> ParseAllUsers(string dscacheutilOutput)
        {
            // Records are split at blank lines and fields at line breaks, and each field is split
            // once at its first ": ", so a value containing ": " stays whole. Trimming plus
            // RemoveEmptyEntries turns "shell: " into one part, which the length filter drops. A
            // record lacking name, dir or uid throws KeyNotFoundException, a non-numeric uid
            // throws FormatException, and a repeated key throws ArgumentException, all only when
            // the result is enumerated.
            var users = dscacheutilOutput
                .Split(Environment.NewLine + Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split(": ", 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Where(x => x.Length is 2)
                    .ToDictionary(arr => arr[0], arr => arr[1]))
                .Select(dict => new UserInfo(dict["name"], dict["dir"], int.Parse(dict["uid"], CultureInfo.InvariantCulture)));

            // Keeps uid 501 and above, names without a leading underscore, and home folders other
            // than /var/empty; uid 0, or an account named _www, is dropped.
            bool IsProperAccount(UserInfo u) => u.UserId >= 501 && !u.Name.StartsWith("_") && u.HomeDir is not "/var/empty";

            return users.Where(IsProperAccount);
        }

        /// <summary>
        /// Workaround until <code>Unix.SystemIdentity.GetAllUsers</code> is available.
        /// </summary>
        public readonly record struct UserInfo(string Name, string HomeDir, int UserId)
        {
            /// <summary>
            /// Id given to CurrentUser, whose uid is never looked up.
            /// </summary>
            public const int UnknownUserId = -1;

            // ReSharper disable once ConvertToAutoProperty
            public string Name { get; init; } = Name;

            // ReSharper disable once ConvertToAutoProperty
            public string HomeDir { get; init; } = HomeDir;

            // ReSharper disable once ConvertToAutoProperty
            public int UserId { get; init; } = UserId;

            /// <summary>
            /// A new value is built on each access. DoNotVerify returns the profile path without
            /// checking that it exists.
            /// </summary>
            public static UserInfo CurrentUser => new UserInfo(Environment.UserName,
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify),
                UnknownUserId);
        }
    }
}
