// Stand-in for the Xamarin.Forms.Xaml package: finds the types that XAML names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms.Xaml
{
    internal static class TypeResolver
    {
        public const string FormsNamespace = "http://xamarin.com/schemas/2014/forms";
        public const string XamlNamespace = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly Dictionary<string, Type> cache = new Dictionary<string, Type>();

        // A type by its full name, in this assembly (the stand-ins) or another loaded one.
        static Type Find(string fullName)
        {
            lock (cache)
            {
                Type found;
                if (!cache.TryGetValue(fullName, out found))
                {
                    found = typeof(TypeResolver).Assembly.GetType(fullName) ?? AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic).Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                    cache[fullName] = found;
                }
                return found;
            }
        }

        // A type named in XAML: namespace URI (default Forms, or clr-namespace:N;assembly=A, whose assembly part is not needed) and local name.
        public static Type Resolve(string namespaceUri, string name, bool extension = false)
        {
            string[] namespaces;
            if (string.IsNullOrEmpty(namespaceUri) || namespaceUri == FormsNamespace)
            {
                namespaces = new[] { "Xamarin.Forms", "Xamarin.Forms.Xaml" };
            }
            else if (namespaceUri == XamlNamespace)
            {
                namespaces = new[] { "System", "Xamarin.Forms.Xaml" };
            }
            else
            {
                // The assembly part is dropped, so any loaded assembly with the name may match;
                // Xamarin.Forms searches the named assembly.
                namespaces = new[] { namespaceUri.Substring(namespaceUri.IndexOf(':') + 1).Split(';')[0].Trim() };
            }
            return namespaces.Select(ns => (extension ? Find(ns + "." + name + "Extension") : null) ?? Find(ns + "." + name)).FirstOrDefault(t => t != null);
        }
    }
}
