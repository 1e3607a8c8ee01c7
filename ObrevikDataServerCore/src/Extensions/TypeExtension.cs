/*
 * Finds a public method by name and parameter-type list, matching types loosely so that generic
 * overloads can be picked by shape. The first match in GetMethods order wins, and null means none
 * matched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrevik.DataServer.Core.Extensions
{
    public static class TypeExtension
    {
        public static MethodInfo GetGenericMethod(this Type type, string name, Type[] parameterTypes)
        {
            var methods = type.GetMethods()
                              .Where(m => m.Name == name);

            foreach (var method in methods)
            {
                var methodParameters = method.GetParameters()
                                             .Select(p => p.ParameterType)
                                             .ToArray();

                if (parameterTypes.SequenceEqual(methodParameters, new SimpleTypeComparer()))
                {
                    return method;
                }
            }

            return null;
        }

        private class SimpleTypeComparer : IEqualityComparer<Type>
        {
            public bool Equals(Type x, Type y)
            {
                // Types match on assembly, namespace and name alone, so List<int> and
                // List<string>, both named List`1, count as equal.
                return x.Assembly == y.Assembly && x.Namespace == y.Namespace && x.Name == y.Name;
            }

            public int GetHashCode(Type obj)
            {
                // Hashes the name only, which Equals also compares.
                return obj == null || obj.Name == null ? 0 : obj.Name.GetHashCode();
            }
        }
    }
}
