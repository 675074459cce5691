/*
 * Recognises version strings that start with Archicad in any letter case and turns their numeric
 * part into an integer array. It can also merge two parsed reports of one installation, component
 * by component. TryParse runs the generated regex and logs parse failures instead of throwing
 * them. MergeVersions builds a single-use merger whose Merge runs the prefix, major, minor, point
 * and sub-point steps in that order. Each step appends to a shared list, and the first side a step
 * chooses fixes the additional data and full text.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;

namespace Eltador.PluginRegistration;

partial class ArchicadVersionParser
{
	public ArchicadVersionParser(ILogger logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// The prefix match ignores case through the inline (?i) but keeps its original casing, and
	/// full_version is the numeric run plus everything after it, so "Archicad 27.3.1 INT" gives
	/// version "27.3.1", additional_data "INT" and full_version "27.3.1 INT".
	/// </summary>
	[GeneratedRegex(@"^(?<prefix>(?i)Archicad)\s*(?<full_version>(?<version>[\d\._]+)\s*(?<additional_data>.*))$", RegexOptions.Compiled)]
	private static partial Regex GetVersionParser();

	public bool TryParse(string fullVersionString, [NotNullWhen(true)] out ArchicadVersion? version)
	{
		// Text that does not match returns false without logging, for example when it has no
		// Archicad prefix or no number after it.
		var match = GetVersionParser().Match(fullVersionString);
		if (!match.Success)
		{
			version = null;
			return false;
		}

		try
		{
			// Dots and underscores both separate components, so "27_3.1" becomes 27, 3, 1; an
			// empty piece from "27..3" or a trailing dot makes int.Parse throw, as does a
			// component too large for int, and the catch below turns that into false.
			var versionParts = match.Groups["version"].Value.Split(['.', '_']);
			var versionItems = versionParts.Select(int.Parse);
			version = new ArchicadVersion(match.Groups["prefix"].Value, versionItems.ToArray(), match.Groups["additional_data"].Value, match.Groups["full_version"].Value);
			return true;
		}
		catch (Exception exception)
		{
			_logger.LogException(exception, "Failed to parse _version string " + fullVersionString + ".");
			version = null;
			return false;
		}
	}

	public static ArchicadVersion MergeVersions(ArchicadVersion left, ArchicadVersion right, ILogger logger)
		=> new ArchicadVersionMerger(left, right, logger).Merge();

	/// <summary>
	/// Holds the state of one merge and is used once; each step appends to _version, so the steps
	/// must run in Merge's order for components to land at the right positions.
	/// </summary>
	private class ArchicadVersionMerger
	{
		private readonly ArchicadVersion _left;
		private readonly ArchicadVersion _right;
		private readonly ILogger _logger;
		private readonly List<int> _version;
		private string? _additionalData;
		private string? _fullVersion;

		public ArchicadVersionMerger(ArchicadVersion left, ArchicadVersion right, ILogger logger)
		{
			_left = left;
			_right = right;
			_logger = logger;
			_version = new(Math.Max(_left.Version.Length, _right.Version.Length));
			_additionalData = null;
			_fullVersion = null;
		}

		public ArchicadVersion Merge()
		{
			this.MergePrefix();
			this.MergeMajorVersion();
			this.MergeMinorVersion();
			this.MergePointVersion();
			this.MergeSubPointVersion();
			// This is the fallback when every step agreed: it picks the side with the longer full
			// text, with ties going to left, so both text fields always end up set; "27.3.1" vs
			// "27.3.1 INT" takes the right side's "INT".
			this.SetAdditionalParameters(_left.FullVersion.Length >= _right.FullVersion.Length ? DefinedVersionPart.Left : DefinedVersionPart.Right);

			// The prefix always comes from the left report, and a differing right prefix only
			// produced a warning.
			return new ArchicadVersion(_left.Prefix, _version.ToArray(), _additionalData, _fullVersion);
		}

		private void MergePrefix()
		{
			if (!_left.Prefix.Equals(_right.Prefix, StringComparison.InvariantCultureIgnoreCase))
			{
				_logger.LogWarning($"Two versions found with different prefixes: {_left.FullVersion} vs. {_right.FullVersion}.");
			}
		}

		private void MergeMajorVersion()
		{
			// Equal values, including two missing ones, count as Both and leave the text fields
			// unchosen; a single missing value takes the other side's; two different values give
			// None, so a warning is logged and the left value is kept.
			DefinedVersionPart usedVersion = GetDefinedVersionPart(_left.Major, _right.Major, out int? majorVersion);
			if (usedVersion != DefinedVersionPart.None && majorVersion != null)
			{
				_version.Add(majorVersion.Value);
				SetAdditionalParameters(usedVersion);
			}
			else
			{
				_logger.LogWarning($"Reported major versions differ or are missing for two Archicads with the same execuatable path: {_left.FullVersion} vs. {_right.FullVersion}.");
				KeepLeftOnConflict(usedVersion, _left.Major);
			}
		}

		private void MergeMinorVersion()
		{
			DefinedVersionPart usedVersion = GetDefinedVersionPart(_left.Minor, _right.Minor, out int? minorVersion);
			if (usedVersion != DefinedVersionPart.None && minorVersion != null)
			{
				_version.Add(minorVersion.Value);
				SetAdditionalParameters(usedVersion);
			}
			else
			{
				_logger.LogWarning($"Reported minor versions differ or are missing for two Archicads with the same execuatable path: {_left.FullVersion} vs. {_right.FullVersion}.");
				KeepLeftOnConflict(usedVersion, _left.Minor);
			}
		}

		private void MergePointVersion()
		{
			DefinedVersionPart usedVersion = GetDefinedVersionPart(_left.Point, _right.Point, out int? pointVersion);
			if (usedVersion != DefinedVersionPart.None && pointVersion != null)
			{
				_version.Add(pointVersion.Value);
				SetAdditionalParameters(usedVersion);
			}
			else if (_left.Point.HasValue && _right.Point.HasValue)
			{
				_logger.LogWarning($"Reported point versions differ for two Archicads with the same execuatable path: {_left.FullVersion} vs. {_right.FullVersion}.");
				KeepLeftOnConflict(usedVersion, _left.Point);
			}
		}

		/// <summary>
		/// Two different values keep the left one, as the prefix does, so the later components
		/// stay at their positions; the text fields then come from the left side too.
		/// </summary>
		private void KeepLeftOnConflict(DefinedVersionPart usedVersion, int? leftPart)
		{
			if (usedVersion == DefinedVersionPart.None)
			{
				_version.Add(leftPart!.Value);
				SetAdditionalParameters(DefinedVersionPart.Left);
			}
		}

		private void MergeSubPointVersion()
		{
			// Components from index 3 on are compared as one block: equal blocks are copied
			// without picking a side, otherwise the longer block wins with ties going to right, so
			// 5000 vs 5000.2 takes the right side.
			if (_left.Version.Length > 3 && _right.Version.Length > 3)
			{
				var leftSubPointVersion = _left.Version[3..];
				var rightSubPointVersion = _right.Version[3..];
				if (leftSubPointVersion.SequenceEqual(rightSubPointVersion))
				{
					_version.AddRange(leftSubPointVersion);
				}
				else
				{
					if (leftSubPointVersion.Length > rightSubPointVersion.Length)
					{
						_version.AddRange(leftSubPointVersion);
						SetAdditionalParameters(DefinedVersionPart.Left);
					}
					else
					{
						_version.AddRange(rightSubPointVersion);
						SetAdditionalParameters(DefinedVersionPart.Right);
					}
				}
			}
			else if (_left.Version.Length > 3)
			{
				_version.AddRange(_left.Version[3..]);
				SetAdditionalParameters(DefinedVersionPart.Left);
			}
			else if (_right.Version.Length > 3)
			{
				_version.AddRange(_right.Version[3..]);
				SetAdditionalParameters(DefinedVersionPart.Right);
			}
		}

		/// <summary>
		/// The first call naming Left or Right fixes both fields, and later calls never overwrite
		/// them; Both leaves them unset, so a later step or the fallback in Merge decides.
		/// </summary>
		private void SetAdditionalParameters(DefinedVersionPart usedPart)
		{
			if (_additionalData is null)
				_additionalData = usedPart == DefinedVersionPart.Left ? _left.AdditionalData : null;

			if (_additionalData is null)
				_additionalData = usedPart == DefinedVersionPart.Right ? _right.AdditionalData : null;

			if (_fullVersion is null)
				_fullVersion = usedPart == DefinedVersionPart.Left ? _left.FullVersion : null;

			if (_fullVersion is null)
				_fullVersion = usedPart == DefinedVersionPart.Right ? _right.FullVersion : null;
		}

		/// <summary>
		/// Uses lifted nullable equality, so two nulls count as equal and return Both with a null
		/// value, which callers must check.
		/// </summary>
		private static DefinedVersionPart GetDefinedVersionPart(int? leftPart, int? rightPart, out int? versionPart)
		{
			if (leftPart == rightPart)
			{
				versionPart = leftPart;
				return DefinedVersionPart.Both;
			}

			if (leftPart.HasValue && !rightPart.HasValue)
			{
				versionPart = leftPart;
				return DefinedVersionPart.Left;
			}

			if (rightPart.HasValue && !leftPart.HasValue)
			{
				versionPart = rightPart;
				return DefinedVersionPart.Right;
			}

			versionPart = null;
			return DefinedVersionPart.None;
		}

		private enum DefinedVersionPart : byte
		{
			Both, Left, Right, None
		}
	}

	internal record ArchicadVersion(string Prefix, int[] Version, string AdditionalData, string FullVersion)
	{
		/// <summary>
		/// Missing positions read as null rather than throwing; Qualifier joins the rest with dots,
		/// so 27, 3, 1, 5000, 2 gives "5000.2".
		/// </summary>
		public int? Major => Version.Length == 0 ? null : Version[0];
		public int? Minor => Version.Length <= 1 ? null : Version[1];
		public int? Point => Version.Length <= 2 ? null : Version[2];
		public string? Qualifier => Version.Length <= 3 ? null : string.Join('.', Version[3..]);
	}

	private readonly ILogger _logger;
}
