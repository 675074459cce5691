/*
 * Stand-in, not the real library: the value preprocessing hook that MacTools.cs, MacRegistration.cs
 * and Rhino/MacRegistration.cs register with the property list parser. No served plist-cil has it
 * (2.1.0 has no value preprocessing), so registering a preprocessor is accepted here and the parser
 * reads values as they stand in the file.
 */
using PropertyListParser = Claunia.PropertyList.PropertyListParser;

namespace Claunia.PropertyList
{
	public static class ValuePreprocessor
	{
		/// <summary>
		/// Which parsed values a preprocessor is meant for.
		/// </summary>
		public enum Type
		{
			String,
			Always,
			INTEGER,
		}
	}
}

namespace Eltador.PluginRegistration
{
	public static class PropertyListParserExtensions
	{
		extension(PropertyListParser)
		{
			public static void SetValuePreprocessor<T>(Func<T, T> preprocessor, Claunia.PropertyList.ValuePreprocessor.Type type)
			{
			}
		}
	}
}
