// Stand-in for the LethalLib mod library (LethalLib.Modules): network prefabs, the mixer fix for a prefab's audio
// sources and the shop list that the game stand-in's `buy` command reads.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        // The prefab stays inactive, so nothing on it runs until a copy is spawned.
        public static GameObject CreateNetworkPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<NetworkObject>();
            return prefab;
        }
    }

    public static class Utilities
    {
        public static void FixMixerGroups(GameObject prefab)
        {
            var groups = SoundManager.Instance?.diageticMixer?.FindMatchingGroups("SFX");
            if (groups is { Length: > 0 }) foreach (var source in prefab.GetComponentsInChildren<AudioSource>()) source.outputAudioMixerGroup = groups[0];
        }
    }

    public static class Items
    {
        public sealed class ShopItem { public Item item; public int price; }
        public static readonly List<ShopItem> shopItems = [];
        public static void RegisterShopItem(Item shopItem, int price) => shopItems.Add(new ShopItem { item = shopItem, price = price });
    }
}
