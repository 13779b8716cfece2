/*
 * Converts a reflection type name to Cecil form: nested "Outer+Inner" becomes "Outer/Inner".
 */
using System;

namespace cil2as.Extensions
{
    static class TypeExtensions
    {
        public static string CecilTypeName(this Type self)
        {
            return self.FullName.Replace('+', '/');
        }
    }
}
