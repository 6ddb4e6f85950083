/*
 * Reads and writes instance fields by name through reflection, whatever their access level, for
 * use as extension methods on any object. Lookups are keyed by runtime type and field name, search
 * up the base-type chain, and cache only the fields they find. The VoidSuppressorBehavior helpers
 * route three fixed field names through the generic setter.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace SuppressorInBazaar
{
    public static partial class ReflectionExtensions
    {
        // Cache FieldInfo
        private static readonly ConcurrentDictionary<(Type type, string name), FieldInfo> FieldCache = new ConcurrentDictionary<(Type, string), FieldInfo>();

        private static FieldInfo GetFieldInfo(Type type, string name)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // The key uses the runtime type, so a subclass and its base get separate cache entries
            // even when they resolve to the same field.
            var key = (type, name);
            if (FieldCache.TryGetValue(key, out FieldInfo fi))
                return fi;

            // The climb is needed because GetField with these flags does not return private fields
            // declared on base types.
            for (Type t = type; t != null; t = t.BaseType)
            {
                fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null)
                {
                    // Only found fields are stored, so a missing name repeats the full search and
                    // throws on every call.
                    FieldCache[key] = fi;
                    return fi;
                }
            }

            throw new MissingFieldException($"Field '{name}' not found on type '{type.FullName}' or its base types.");
        }

        public static T GetPrivateField<T>(this object obj, string name)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // The cast throws InvalidCastException when T does not match the field's actual value
            // type.
            return (T)GetFieldInfo(obj.GetType(), name).GetValue(obj);
        }

        public static void SetPrivateField<T>(this object obj, string name, T value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            GetFieldInfo(obj.GetType(), name).SetValue(obj, value);
        }

        // Specific Get/Set for known fields
        public static void SetNextItemsToSuppress(this VoidSuppressorBehavior self, VoidSuppressorBehavior.SyncListPickupIndex value)
            => SetPrivateField(self, FIELD_NEXT_ITEMS_TO_SUPPRESS, value);

        public static void SetTransformItems(this VoidSuppressorBehavior self, bool value)
            => SetPrivateField(self, FIELD_TRANSFORM_ITEMS, value);

        public static void SetSymbolTransform(this VoidSuppressorBehavior self, Transform value)
            => SetPrivateField(self, FIELD_SYMBOL_TRANSFORM, value);
    }
}
