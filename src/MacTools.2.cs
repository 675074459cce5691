/*
 * Runs macOS command-line tools and parses their output: installed applications from
 * system_profiler's XML property list, and local user accounts from dscacheutil. Both calls go
 * through ExecuteAndReturnStandardOutput, which captures stdout and stderr and turns a non-zero
 * exit code into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Claunia.PropertyList;

namespace Eltador.PluginRegistration
{
    internal static class MacTools
    {
        public static IEnumerable<NSDictionary> ListApplications()
        {
            // The XML root is an array whose first dictionary lists the applications under
            // "_items"; each item is returned as its own dictionary.
            var arr = (NSArray)XmlPropertyListParser.ParseString(ExecuteAndReturnStandardOutput(new ProcessStartInfo("system_profiler", "SPApplicationsDataType -xml")));
            var dict = (NSDictionary)arr[0];

            return ((NSArray)dict["_items"]).Cast<NSDictionary>();
        }

        internal static string ExecuteAndReturnStandardOutput(ProcessStartInfo processStartInfo)
        {
            processStartInfo.CreateNoWindow = true;

            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;

            using var process = Process.Start(processStartInfo);

            // Both streams are read asynchronously before WaitForExit, so neither pipe can fill up
            // and block the child process.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();

            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                // On a non-zero exit code the captured standard error text becomes the exception
                // message.
                throw new ApplicationException(errorTask.ConfigureAwait(false).GetAwaiter().GetResult());
            }

            return outputTask.ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static IEnumerable<UserInfo> GetAllUsers()
        {
            bool IsProperAccount(UserInfo e)
            {
                // Keeps only accounts with a uid of at least 501, a name not starting with an
                // underscore and a home directory other than /var/empty.
                return e.UserId >= 501 && !e.Name.StartsWith("_") && e.HomeDir != "/var/empty";
            }

            var result = ExecuteAndReturnStandardOutput(new ProcessStartInfo("dscacheutil", "-q user"));
            // Records are separated by blank lines, and each "key: value" line splits once into a
            // trimmed pair; e.g. "uid: 502" gives uid → 502. Lines without both parts are dropped,
            // and a record missing name, dir or uid throws when it is read.
            return result
                .Split(Environment.NewLine + Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(s =>
                    s.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(": ", 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Where(x => x.Length == 2).ToDictionary(arr => arr[0], arr => arr[1]))
                .Select(dict => new UserInfo(dict["name"], dict["dir"], int.Parse(dict["uid"])))
                .Where(IsProperAccount);
        }

        public record UserInfo(string Name, string HomeDir, int UserId);
    }
}
