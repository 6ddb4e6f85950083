// Stand-in for the game's hook surface (On.RoR2...): for each hooked game method, its orig_ and
// hook_ delegates and an event. Calling the game's method runs the hooks, the last added
// outermost, each handed the next as orig, down to the game's own body.
using System;
using UnityEngine.SceneManagement;

namespace On.RoR2
{
    internal static class HookChain
    {
        // Wraps the game's body in each hook of the event, in the order they were added.
        internal static TOrig Build<TOrig, THook>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            TOrig orig = body;
            foreach (THook hook in hooks?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                orig = wrap(hook, orig);
            }
            return orig;
        }
    }

    public static class SceneCatalog
    {
        public delegate void orig_OnActiveSceneChanged(Scene oldScene, Scene newScene);
        public delegate void hook_OnActiveSceneChanged(orig_OnActiveSceneChanged orig, Scene oldScene, Scene newScene);
        public static event hook_OnActiveSceneChanged OnActiveSceneChanged;

        internal static void Run(Scene oldScene, Scene newScene, orig_OnActiveSceneChanged body)
        {
            HookChain.Build(OnActiveSceneChanged, body, (hook, next) => (from, to) => hook(next, from, to))(oldScene, newScene);
        }
    }

    public static class VoidSuppressorBehavior
    {
        public delegate void orig_OnInteraction(global::RoR2.VoidSuppressorBehavior self, global::RoR2.Interactor interactor);
        public delegate void hook_OnInteraction(orig_OnInteraction orig, global::RoR2.VoidSuppressorBehavior self, global::RoR2.Interactor interactor);
        public static event hook_OnInteraction OnInteraction;

        public delegate void orig_FixedUpdate(global::RoR2.VoidSuppressorBehavior self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.VoidSuppressorBehavior self);
        public static event hook_FixedUpdate FixedUpdate;

        public delegate void orig_RefreshItems(global::RoR2.VoidSuppressorBehavior self);
        public delegate void hook_RefreshItems(orig_RefreshItems orig, global::RoR2.VoidSuppressorBehavior self);
        public static event hook_RefreshItems RefreshItems;

        internal static void RunOnInteraction(global::RoR2.VoidSuppressorBehavior self, global::RoR2.Interactor interactor, orig_OnInteraction body)
        {
            HookChain.Build(OnInteraction, body, (hook, next) => (s, i) => hook(next, s, i))(self, interactor);
        }

        internal static void RunFixedUpdate(global::RoR2.VoidSuppressorBehavior self, orig_FixedUpdate body)
        {
            HookChain.Build(FixedUpdate, body, (hook, next) => s => hook(next, s))(self);
        }

        internal static void RunRefreshItems(global::RoR2.VoidSuppressorBehavior self, orig_RefreshItems body)
        {
            HookChain.Build(RefreshItems, body, (hook, next) => s => hook(next, s))(self);
        }
    }

    public static class PickupTransmutationManager
    {
        public delegate global::RoR2.PickupIndex[] orig_GetAvailableGroupFromPickupIndex(global::RoR2.PickupIndex pickupIndex);
        public delegate global::RoR2.PickupIndex[] hook_GetAvailableGroupFromPickupIndex(orig_GetAvailableGroupFromPickupIndex orig, global::RoR2.PickupIndex pickupIndex);
        public static event hook_GetAvailableGroupFromPickupIndex GetAvailableGroupFromPickupIndex;

        internal static global::RoR2.PickupIndex[] Run(global::RoR2.PickupIndex pickupIndex, orig_GetAvailableGroupFromPickupIndex body)
        {
            return HookChain.Build(GetAvailableGroupFromPickupIndex, body, (hook, next) => p => hook(next, p))(pickupIndex);
        }
    }
}

namespace On.RoR2.Items
{
    public static class SuppressedItemManager
    {
        public delegate bool orig_SuppressItem(global::RoR2.ItemIndex suppressedIndex, global::RoR2.ItemIndex transformedIndex);
        public delegate bool hook_SuppressItem(orig_SuppressItem orig, global::RoR2.ItemIndex suppressedIndex, global::RoR2.ItemIndex transformedIndex);
        public static event hook_SuppressItem SuppressItem;

        internal static bool Run(global::RoR2.ItemIndex suppressedIndex, global::RoR2.ItemIndex transformedIndex, orig_SuppressItem body)
        {
            return HookChain.Build(SuppressItem, body, (hook, next) => (s, t) => hook(next, s, t))(suppressedIndex, transformedIndex);
        }
    }
}
