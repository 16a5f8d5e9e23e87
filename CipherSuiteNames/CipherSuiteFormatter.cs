/*
 * Reflects once over BouncyCastle's CipherSuite public static int fields to map each suite code to
 * its field name, then turns lists of codes into comma-joined names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Tls;

namespace CipherSuiteNames
{
    internal class CipherSuiteFormatter
    {
        /// <summary>
        /// ToDictionary throws if two int fields hold the same value.
        /// </summary>
        public static readonly Dictionary<int, string> Names = typeof(CipherSuite)
            .GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.FieldType == typeof(int))
            .ToDictionary<FieldInfo, int, string>(field => (int) field.GetValue(null), field => field.Name);

        public static string GetName(int cipherSuite) => Names.TryGetValue(cipherSuite, out string name) ? name : null;

        public static IEnumerable<string> GetNames(IEnumerable<int> cipherSuites) =>
            cipherSuites.Select(v => GetName(v));

        /// <summary>
        /// Aggregate has no seed, so an empty list throws; an unknown code adds an empty entry,
        /// giving "A,,B".
        /// </summary>
        public static string Format(IEnumerable<int> cipherSuites) =>
            GetNames(cipherSuites).Aggregate((string acc, string s) => acc + "," + s);
    }
}
