/*
 * Reads and creates nested dictionaries, here called folders, inside a property-list dictionary.
 * TryGetFolder returns false both for a missing key and for a value of another type.
 * GetOrCreateFolder stores a new empty dictionary under a missing key and returns that same
 * instance, so edits made to it appear in the parent.
 */
namespace Eltador.PluginRegistration
{
    using System.Diagnostics.CodeAnalysis;

    // Avoid a ambiguous reference compilation error, use an alias for the 'PropertyList' namespaces.
    using NSDictionary = Claunia.PropertyList.NSDictionary;
    using NSObject = Claunia.PropertyList.NSObject;

    public static class NsObjectExtensions
    {
        /// <summary>
        /// Attempts to retrieve a folder (of type 'NSDictionary') within 'NSDictionary'.
        /// </summary>
        public static bool TryGetFolder(this NSDictionary dictionary, string key, [NotNullWhen(true)] out NSDictionary? valueDictionary)
        {
            if (dictionary.TryGetValue(key, out NSObject valueObject) && valueObject is NSDictionary nsDictionary)
            {
                valueDictionary = nsDictionary;
                return true;
            }

            valueDictionary = null;
            return false;
        }

        /// <summary>
        /// Retrieves a folder (of type 'NSDictionary') within 'NSDictionary', or creates a new one if it doesn't exist.
        /// </summary>
        public static NSDictionary GetOrCreateFolder(this NSDictionary dictionary, string key)
        {
            if (dictionary.TryGetValue(key, out NSObject valueObject))
            {
                // An existing key whose value is not a dictionary throws InvalidCastException; the
                // value is left as it was, not replaced.
                return (NSDictionary)valueObject;
            }

            var valueDictionary = new NSDictionary();
            dictionary[key] = valueDictionary;
            return valueDictionary;
        }
    }
}
