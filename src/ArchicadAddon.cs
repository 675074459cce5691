/*
 * Reads the add-on ids out of the names of Archicad's Add-On Manager Include entries, which are
 * named "#<id>.", for example "#3." for id 3. Other names, such as "Include Number", have no id.
 */
using System.Text.RegularExpressions;

namespace Eltador.PluginRegistration;

public static class ArchicadAddon
{
	private static readonly Regex IdRegex = new(@"#(?<id>\d+)\.");

	public static HashSet<int> GetIds(IEnumerable<string> keys)
	{
		return new HashSet<int>(keys.Select(GetId).Where(x => x != null).Select(x => x!.Value));
	}

	public static int? GetId(string key)
	{
		var idMatch = IdRegex.Match(key);
		return !idMatch.Success ? null : int.Parse(idMatch.Groups["id"].Value);
	}
}
