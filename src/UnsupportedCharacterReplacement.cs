/*
 * Normalises strings by mapping look-alike dash and dot characters to ASCII '-' and '.', and by
 * deleting left-to-right marks. Each instance pairs a character set with a replacement, where a
 * null replacement means deletion. ApplyAll runs the known sets in the order listed in
 * AllReplacements.
 */
namespace Eltador.PluginRegistration;

public class UnsupportedCharacterReplacement
{
	private static readonly UnsupportedCharacterReplacement[] AllReplacements =
	[
		KnownConfusableCharacters.Minus,
		KnownConfusableCharacters.Dot,
		KnownUndesirableCharacters.ControlCharacters
	];

	public required char[] UnsupportedCharacters { get; init; }

	public required char? Replacement { get; init; }

	public string ApplyTo(string input)
	{
		foreach (var unsupportedCharacter in this.UnsupportedCharacters)
		{
			input = this.Replacement.HasValue
				? input.Replace(unsupportedCharacter, this.Replacement.Value)
				: input.Replace(unsupportedCharacter.ToString(), string.Empty);
		}

		return input;
	}

	public static string ApplyAll(string input)
	{
		foreach (var replacement in AllReplacements)
		{
			input = replacement.ApplyTo(input);
		}

		return input;
	}

	public static class KnownConfusableCharacters
	{
		public static readonly UnsupportedCharacterReplacement Minus = new()
		{
			UnsupportedCharacters = ['-', '˗', '۔', '‐', '‑', '‒', '–', '⁃', '−', '➖', 'Ⲻ', '﹘'],
			Replacement = '-',
		};

		public static readonly UnsupportedCharacterReplacement Dot = new()
		{
			UnsupportedCharacters = ['.', '܁', '܂', '․', 'ꓸ'],
			Replacement = '.',
		};
	}

	public static class KnownUndesirableCharacters
	{
		public static readonly UnsupportedCharacterReplacement ControlCharacters = new()
		{
			// LEFT-TO-RIGHT MARK, used in MacOS folder items downloads and have been taken into package names
			UnsupportedCharacters = ['\u200E'],
			Replacement = null,
		};
	}
}
