/*
 * Reads and writes private members of the game's void suppressor component and the pickup
 * transmutation manager by name through reflection, for state with no public accessor. Two generic
 * helpers look up a field or method on the runtime type of an instance. Typed wrappers for
 * VoidSuppressorBehavior pass fixed member names to those helpers and cast the result. A name that
 * doesn't resolve is not caught at compile time. The field getter then yields null, which throws
 * when cast to a value type. The setter logs a warning, and the method invoker does nothing.
 */
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SuppressorInBazaar
{
    public static partial class ReflectionExtensions
    {
        // 对应 RoR2.VoidSuppressorBehavior 类
        private const string FIELD_NEXT_ITEMS_TO_SUPPRESS = "nextItemsToSuppress";
        /// <summary>
        /// Each constant must match the member name in the game assembly exactly, including case.
        /// The wrappers below use them so that a name appears in one place.
        /// </summary>
        private const string FIELD_ITEMS_SUPPRESSED_PER_PURCHASE = "itemsSuppressedPerPurchase";
        private const string FIELD_TRANSFORM_ITEMS = "transformItems";
        private const string FIELD_TRANSFORM_ITEM_INDEX = "transformItemIndex";
        private const string FIELD_SYMBOL_TRANSFORM = "symbolTransform";
        private const string FIELD_ANIMATOR = "animator";
        private const string FIELD_ANIMATOR_SUPPRESS_NAME = "animatorSuppressName";
        private const string FIELD_ANIMATOR_IS_AVAILABLE_NAME = "animatorIsAvailableName";
        private const string FIELD_PURCHASE_INTERACTION = "purchaseInteraction";

        /// <summary>
        /// Both are resolved by GetMethod with no parameter types, so they must name parameterless
        /// methods with a unique name on the type.
        /// </summary>
        private const string METHOD_REFRESH_ITEMS = "RefreshItems";
        private const string METHOD_REFRESH_PICKUP_DISPLAYS = "RefreshPickupDisplays";


        /// <summary>
        /// Searches both instance and static fields, public and non-public, on the instance's
        /// runtime type. It returns null when nothing matches. A null instance throws at GetType
        /// before any lookup.
        /// </summary>
        public static object GetFieldValue(this object instance, string fieldName)
        {
            FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            return field?.GetValue(instance);
        }

        /// <summary>
        /// The cast unboxes for value types. If the field is missing, the null result throws for T
        /// such as float or int, while a reference type T simply comes back null.
        /// </summary>
        public static T GetFieldValue<T>(this object instance, string fieldName)
        {
            return (T)instance.GetFieldValue(fieldName);
        }

        /// <summary>
        /// The value must be assignable to the field's declared type or SetValue throws. For
        /// example, purchaseCount is a uint, which is why the int wrappers below cast before
        /// calling this.
        /// </summary>
        public static void SetFieldValue(this object instance, string fieldName, object value)
        {
            FieldInfo field = instance.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (field != null)
            {
                field.SetValue(instance, value);
            }
            else
            {
                Debug.LogWarning($"[ReflectionExtensions] Field '{fieldName}' not found in type '{instance.GetType().Name}'.");
            }
        }

        /// <summary>
        /// Missing methods return null without invoking anything. If several overloads share the
        /// name, GetMethod throws an ambiguity exception instead of choosing one. Parameters are
        /// passed as given, so their count and types must fit the target.
        /// </summary>
        public static object InvokeMethod(this object instance, string methodName, params object[] parameters)
        {
            MethodInfo method = instance.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            return method?.Invoke(instance, parameters);
        }

        // -- rng --
        public static Xoroshiro128Plus GetRng(this VoidSuppressorBehavior self)
        {
            // Only the instance's non-public fields on VoidSuppressorBehavior itself are searched
            // here. A missing field throws at GetValue rather than returning null as the generic
            // helper would.
            var field = typeof(VoidSuppressorBehavior).GetField("rng", BindingFlags.Instance | BindingFlags.NonPublic);
            return (Xoroshiro128Plus)field.GetValue(self);
        }

        // -- timeUntilItemRefresh --
        public static float GetTimeUntilItemRefresh(this VoidSuppressorBehavior self)
        {
            // The refresh hook skips work while this is above zero, and FixedUpdate counts it
            // down.
            return self.GetFieldValue<float>("timeUntilItemRefresh");
        }
        public static void SetTimeUntilItemRefresh(this VoidSuppressorBehavior self, float val)
        {
            self.SetFieldValue("timeUntilItemRefresh", val);
        }

        // -- timeUntilUseRefresh --
        public static float GetTimeUntilUseRefresh(this VoidSuppressorBehavior self) => self.GetFieldValue<float>("timeUntilUseRefresh");
        public static void SetTimeUntilUseRefresh(this VoidSuppressorBehavior self, float val) => self.SetFieldValue("timeUntilUseRefresh", val);

        // -- nextItemsToSuppress --
        public static VoidSuppressorBehavior.SyncListPickupIndex GetNextItemsToSuppress(this VoidSuppressorBehavior self) => self.GetFieldValue<VoidSuppressorBehavior.SyncListPickupIndex>(FIELD_NEXT_ITEMS_TO_SUPPRESS);
        /// <summary>
        /// Takes object so the caller can hand back the same SyncListPickupIndex it read, after
        /// modifying it in place.
        /// </summary>
        public static void SetNextItemsToSuppress(this VoidSuppressorBehavior self, object val)
        {
            self.SetFieldValue(FIELD_NEXT_ITEMS_TO_SUPPRESS, val);
        }

        // -- itemsSuppressedPerPurchase --
        public static int GetItemsSuppressedPerPurchase(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<int>(FIELD_ITEMS_SUPPRESSED_PER_PURCHASE);
        }

        // -- transformItems --
        public static bool GetTransformItems(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<bool>(FIELD_TRANSFORM_ITEMS);
        }

        // -- transformItemIndex --
        public static void SetTransformItemIndex(this VoidSuppressorBehavior self, ItemIndex value)
        {
            self.SetFieldValue(FIELD_TRANSFORM_ITEM_INDEX, value);
        }

        public static ItemIndex GetTransformItemIndex(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<ItemIndex>(FIELD_TRANSFORM_ITEM_INDEX);
        }

        // -- purchaseCount --
        public static int GetPurchaseCount(this VoidSuppressorBehavior self) => (int)self.GetFieldValue<uint>("purchaseCount");
        /// <summary>
        /// The stored field is a uint, so the int is cast; a negative argument would wrap to a very
        /// large unsigned count.
        /// </summary>
        public static void SetPurchaseCount(this VoidSuppressorBehavior self, int val) => self.SetFieldValue("purchaseCount", (uint)val);

        // -- maximumPurchaseCount --
        public static int GetMaxPurchaseCount(this VoidSuppressorBehavior self) => (int)self.GetFieldValue<uint>("maximumPurchaseCount");
        public static void SetMaxPurchaseCount(this VoidSuppressorBehavior self, int val) => self.SetFieldValue("maximumPurchaseCount", (uint)val);

        // -- symbolTransform --
        public static Transform GetSymbolTransform(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<Transform>(FIELD_SYMBOL_TRANSFORM);
        }

        // -- purchaseInteraction --
        public static PurchaseInteraction GetPurchaseInteraction(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<PurchaseInteraction>(FIELD_PURCHASE_INTERACTION);
        }

        // -- animator --
        public static Animator GetAnimator(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<Animator>(FIELD_ANIMATOR);
        }

        // -- animatorSuppressName --
        public static string GetAnimatorSuppressName(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<string>(FIELD_ANIMATOR_SUPPRESS_NAME);
        }

        // -- animatorIsAvailableName --
        public static string GetAnimatorIsAvailableName(this VoidSuppressorBehavior self)
        {
            return self.GetFieldValue<string>(FIELD_ANIMATOR_IS_AVAILABLE_NAME);
        }

        // -- RefreshItems / RefreshPickupDisplays --
        public static void InvokeRefreshItems(this VoidSuppressorBehavior self)
        {
            // Reflection is used here so the call reaches the method even though it is looked up
            // by name. Any hook attached to that method runs as part of the call.
            self.InvokeMethod(METHOD_REFRESH_ITEMS);
        }

        public static void InvokeRefreshPickupDisplays(this VoidSuppressorBehavior self)
        {
            self.InvokeMethod(METHOD_REFRESH_PICKUP_DISPLAYS);
        }

        // -- availablePickupGroupMap --
        public static PickupIndex[][] GetAvaliablePickupGroupMap()
        {
            var type = typeof(PickupTransmutationManager);
            var field = type.GetField("availablePickupGroupMap", BindingFlags.Static | BindingFlags.NonPublic);
            var value = (PickupIndex[][])field.GetValue(null);

            // 如果长度为0，手动调用私有方法 GenerateMapping 重新生成映射表
            if (value.Length == 0)
            {
                // An empty map means the manager has not built its groups yet. Its private
                // GenerateMapping is run, and the same static field is read again so the caller
                // gets the filled array. A null field value would throw at Length before this
                // point.
                var genMethod = type.GetMethod("GenerateMapping", BindingFlags.Static | BindingFlags.NonPublic);
                genMethod.Invoke(null, null);

                // 重新获取生成后的值
                value = (PickupIndex[][])field.GetValue(null);
            }
            // The outer array is indexed by a pickup index's value, as the transmutation hook in
            // the plugin does with GetSafe.
            return value;
        }
    }
}
