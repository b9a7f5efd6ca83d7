/*
 * Reflection helpers for expression handling: member types, the IEnumerable<T> a type implements,
 * its element type, and Nullable<T> checks. GetElementType builds on FindEnumerable, and
 * GetNonNullable builds on IsNullableType.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq.Expressions;

namespace BranoMex.DataAbstract.Linq
{
    static class Utilities
    {
        /// <summary>
        /// Methods, constructors and any other member kinds yield null.
        /// </summary>
        public static Type GetMemberType(MemberInfo mi)
        {
            FieldInfo fi = mi as FieldInfo;
            if (fi != null) return fi.FieldType;
            PropertyInfo pi = mi as PropertyInfo;
            if (pi != null) return pi.PropertyType;
            EventInfo ei = mi as EventInfo;
            if (ei != null) return ei.EventHandlerType;
            return null; 
        }

        /// <summary>
        /// String is excluded so that it is not treated as a sequence of chars. The loop walks the
        /// type and its base types, testing generic arguments, then arrays, then each interface
        /// recursively. For example, Dictionary&lt;string,int&gt; fails on string and int, but
        /// recursion into its generic collection interfaces finds
        /// IEnumerable&lt;KeyValuePair&lt;string,int&gt;&gt;.
        /// </summary>
        public static Type FindEnumerable(Type aType)
        {
            if (aType == typeof(String))
                return null;
            while (aType != null && aType != typeof(Object))
            {
                if (aType.IsGenericType)
                {
                    Type[] arguments = aType.GetGenericArguments();
                    foreach (Type t in arguments)
                    {
                        Type enumerableType = typeof(IEnumerable<>).MakeGenericType(t);
                        if (enumerableType.IsAssignableFrom(aType))
                            return enumerableType;
                    }
                }
                if (aType.IsArray)
                    return typeof(IEnumerable<>).MakeGenericType(aType.GetElementType());

                Type[] interfaces = aType.GetInterfaces();
                foreach (Type iface in interfaces)
                {
                    Type enumerableType = FindEnumerable(iface);
                    if (enumerableType != null)
                        return enumerableType;
                }
                aType = aType.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Types that are not sequences map to themselves. For example, int[] gives int, and string
        /// gives string.
        /// </summary>
        public static Type GetElementType(Type aType)
        {
            Type e = FindEnumerable(aType);
            if (e == null)
                e = aType;
            else
                e = e.GetGenericArguments()[0];
            return e;
        }

        public static Type GetSequenceType(Type aType)
        {
            return typeof(IEnumerable<>).MakeGenericType(aType);
        }

        /// <summary>
        /// For example, int? gives int, while int and string are returned unchanged.
        /// </summary>
        public static Type GetNonNullable(Type aType)
        {
            if (IsNullableType(aType))
                return aType.GetGenericArguments()[0];
            else
                return aType;
        }

        public static  Boolean IsNullableType(Type aType)
        {
            return aType != null && aType.IsGenericType && aType.GetGenericTypeDefinition() == typeof(Nullable<>);
        }

        /// <summary>
        /// Reference types are always true. Among value types, only Nullable&lt;T&gt; is true, so
        /// int gives false and int? gives true.
        /// </summary>
        public static Boolean IsNullableAssignable(Type aType)
        {
            if (aType.IsValueType)
                return IsNullableType(aType);
            else
                return true;
        }
    }
}
