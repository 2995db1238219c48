using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolriRio.Common.Modules.ServiceProperties
{
    internal static class ServicePropertiesExtension
    {
        /// <summary>
        /// Copy properties from one object to another
        /// </summary>
        /// <param name="source">Object from which need to copy</param>
        /// <param name="target">Object to copy</param>
        public static void CopyTo(this IServiceProperties source, IServiceProperties target)
        {
            // GetProperties on an interface type returns only properties declared on it, not on
            // inherited interfaces. A property without a public setter makes SetValue throw.
            foreach (var p in typeof(IServiceProperties).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = p.GetValue(source);
                p.SetValue(target, value);
            }
        }

        /// <summary>
        /// Get properties dictionary
        /// </summary>
        /// <param name="source">Object properties from which need to get</param>
        /// <returns>Properties dictionary</returns>
        public static Dictionary<string, PropertyInfo> GetPropertiesDictionary(this IServiceProperties source)
        {
            var dictionary = new Dictionary<string, PropertyInfo>();

            foreach (var p in typeof(IServiceProperties).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Keys are property names compared case-sensitively; a name sent over the wire
                // must match exactly.
                dictionary.Add(p.Name, p);
            }

            return dictionary;
        }
    }
}
