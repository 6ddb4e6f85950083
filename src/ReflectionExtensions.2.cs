using System;
using System.Collections.Concurrent;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace SuppressorInBazaar
{
    public static class ReflectionExtensions
    {
        // Cache FieldInfo & MethodInfo
        private static readonly ConcurrentDictionary<(Type type, string name), FieldInfo> FieldCache = new ConcurrentDictionary<(Type, string), FieldInfo>();
        private static readonly ConcurrentDictionary<(Type type, string name), MethodInfo> MethodCache = new ConcurrentDictionary<(Type, string), MethodInfo>();

        private static FieldInfo GetFieldInfo(Type type, string name)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // Keyed by the runtime type, so a subclass gets its own entry even when the field
            // lives on a base class.
            var key = (type, name);
            if (FieldCache.TryGetValue(key, out FieldInfo fi))
                return fi;

            // Private fields of a base type are not visible through the derived type, so the
            // hierarchy is walked upward until one declares the name.
            for (Type t = type; t != null; t = t.BaseType)
            {
                fi = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null)
                {
                    // Only hits are cached; a missing field is searched again on every call and
                    // throws each time. Concurrent callers may both store the same FieldInfo,
                    // which is harmless.
                    FieldCache[key] = fi;
                    return fi;
                }
            }

            throw new MissingFieldException($"Field '{name}' not found on type '{type.FullName}' or its base types.");
        }

        private static MethodInfo GetMethodInfo(Type type, string name, params Type[] parameters)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            var key = (type, name);
            // The cache key is type and name only, so the first overload found for a name is
            // reused on later calls whatever parameter types they pass.
            if (MethodCache.TryGetValue(key, out MethodInfo mi))
                return mi;

            // Type.GetMethod with NonPublic does not return private methods declared on a base
            // type, so each ancestor is searched in turn; the most derived match wins.
            for (Type t = type; t != null; t = t.BaseType)
            {
                mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
                if (mi != null)
                {
                    MethodCache[key] = mi;
                    return mi;
                }
            }

            throw new MissingMethodException($"Method '{name}' not found on type '{type.FullName}' or its base types.");
        }

        public static T GetPrivateField<T>(this object obj, string name)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // The cast unboxes directly, so T must match the field type exactly; a float field
            // read as double throws InvalidCastException.
            return (T)GetFieldInfo(obj.GetType(), name).GetValue(obj);
        }

        public static void SetPrivateField<T>(this object obj, string name, T value)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            // SetValue converts nothing beyond boxing; a value of the wrong type throws
            // ArgumentException.
            GetFieldInfo(obj.GetType(), name).SetValue(obj, value);
        }

        // Specific Get/Set for known fields
        public static VoidSuppressorBehavior.SyncListPickupIndex GetNextItemsToSuppress(this VoidSuppressorBehavior self)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));
            var value = GetFieldInfo(self.GetType(), "nextItemsToSuppress").GetValue(self);
            // A null field yields a fresh, unattached list, so writes to the result are lost
            // unless it is stored back with SetNextItemsToSuppress.
            return ((VoidSuppressorBehavior.SyncListPickupIndex)value) ?? new VoidSuppressorBehavior.SyncListPickupIndex();
        }

        public static void SetNextItemsToSuppress(this VoidSuppressorBehavior self, VoidSuppressorBehavior.SyncListPickupIndex value)
            => SetPrivateField(self, "nextItemsToSuppress", value);

        public static float GetTimeUntilItemRefresh(this VoidSuppressorBehavior self)
            => GetPrivateField<float>(self, "timeUntilItemRefresh");

        public static void SetTimeUntilItemRefresh(this VoidSuppressorBehavior self, float value)
            => SetPrivateField(self, "timeUntilItemRefresh", value);

        public static float GetTimeUntilUseRefresh(this VoidSuppressorBehavior self)
            => GetPrivateField<float>(self, "timeUntilUseRefresh");

        public static void SetTimeUntilUseRefresh(this VoidSuppressorBehavior self, float value)
            => SetPrivateField(self, "timeUntilUseRefresh", value);

        public static int GetItemsSuppressedPerPurchase(this VoidSuppressorBehavior self)
            => GetPrivateField<int>(self, "itemsSuppressedPerPurchase");

        public static bool GetTransformItems(this VoidSuppressorBehavior self)
            => GetPrivateField<bool>(self, "transformItems");

        public static void SetTransformItems(this VoidSuppressorBehavior self, bool value)
            => SetPrivateField(self, "transformItems", value);

        public static ItemIndex GetTransformItemIndex(this VoidSuppressorBehavior self)
            => GetPrivateField<ItemIndex>(self, "transformItemIndex");

        public static void SetTransformItemIndex(this VoidSuppressorBehavior self, ItemIndex value)
            => SetPrivateField(self, "transformItemIndex", value);

        public static int GetPurchaseCount(this VoidSuppressorBehavior self)
            => GetPrivateField<int>(self, "purchaseCount");

        public static void SetPurchaseCount(this VoidSuppressorBehavior self, int value)
            => SetPrivateField(self, "purchaseCount", value);

        public static int GetMaxPurchaseCount(this VoidSuppressorBehavior self)
            => GetPrivateField<int>(self, "maxPurchaseCount");

        public static void SetMaxPurchaseCount(this VoidSuppressorBehavior self, int value)
            => SetPrivateField(self, "maxPurchaseCount", value);

        /// <summary>
        /// Returned as object so callers need not depend on the field's declared type.
        /// </summary>
        public static object GetRng(this VoidSuppressorBehavior self)
            => GetPrivateField<object>(self, "rng");

        public static Transform GetSymbolTransform(this VoidSuppressorBehavior self)
            => GetPrivateField<Transform>(self, "symbolTransform");

        public static void SetSymbolTransform(this VoidSuppressorBehavior self, Transform value)
            => SetPrivateField(self, "symbolTransform", value);

        public static PurchaseInteraction GetPurchaseInteraction(this VoidSuppressorBehavior self)
            => GetPrivateField<PurchaseInteraction>(self, "purchaseInteraction");

        public static Animator GetAnimator(this VoidSuppressorBehavior self)
            => GetPrivateField<Animator>(self, "animator");

        public static string GetAnimatorIsAvailableName(this VoidSuppressorBehavior self)
            => GetPrivateField<string>(self, "animatorIsAvailableName");

        public static string GetAnimatorSuppressName(this VoidSuppressorBehavior self)
            => GetPrivateField<string>(self, "animatorSuppressName");

        public static void InvokeRefreshPickupDisplays(this VoidSuppressorBehavior self)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));
            // Passing null arguments requires the target to take no parameters; an empty Type
            // array is passed as the lookup signature.
            GetMethodInfo(self.GetType(), "RefreshPickupDisplays").Invoke(self, null);
        }

        public static void InvokeRefreshItems(this VoidSuppressorBehavior self)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));
            GetMethodInfo(self.GetType(), "RefreshItems").Invoke(self, null);
        }


        /// <summary>
        /// Resolved once when the class is first used; if the field is absent this is null and the
        /// getter throws NullReferenceException.
        /// </summary>
        static readonly FieldInfo _fiPickupGroupMap = typeof(PickupTransmutationManager).GetField("availablePickupGroupMap", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Returns the live array held by the manager, not a copy, so changes to it affect the
        /// game's table.
        /// </summary>
        public static PickupIndex[][] GetAvaliablePickupGroupMap() {
            return (PickupIndex[][])_fiPickupGroupMap.GetValue(null);
        }
    }
}
