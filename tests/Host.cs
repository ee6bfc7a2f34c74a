using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using RickMortyMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RickMortyMod.Tests
{
    // Does the host's part, as the example does: the plug-in is started once, as BepInEx starts it,
    // with a fresh settings file; each test gets a local player with MoreCompany's cosmetics on it,
    // and gets back the settings it changed and the objects it made.
    public abstract class Host : IDisposable
    {
        protected static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", Plugin.GUID + ".cfg");
        protected readonly StringWriter Log = new();
        protected readonly PlayerControllerB Player = PlayerControllerB.Spawn(local: true);
        protected readonly CosmeticApplication Cosmetics;
        private readonly List<Action> undo = new();

        static Host()
        {
            if (File.Exists(ConfigPath))
                File.Delete(ConfigPath);
            new GameObject("BepInEx_Manager").AddComponent<MoreCompany.MainClass>();
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        protected Host()
        {
            Console.SetOut(Log);
            Cosmetics = Player.gameObject.AddComponent<CosmeticApplication>();
        }

        protected BodyReplacementBase Wear(string suit, int frames = 1)
        {
            var body = ModelReplacementAPI.SetPlayerSuit(Player, suit);
            Engine.Run(frames);
            return body;
        }

        // Changes a setting through its bound entry (which saves the file) until the test ends.
        protected void Set<T>(string section, string key, T value) => Set(Plugin.Instance.Config.Bind(section, key, value, null), value);

        protected void Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            var old = entry.Value;
            undo.Add(() => entry.Value = old);
            entry.Value = value;
        }

        // An item that the player holds at this holder, as the game gives one.
        protected GrabbableObject Hold(Transform holder)
        {
            var item = new GameObject("item").AddComponent<GrabbableObject>();
            item.itemProperties = new Item { itemName = "test item", positionOffset = new Vector3(0, 0.1f, 0.2f), rotationOffset = new Vector3(0, 90, 0) };
            (item.parentObject, item.playerHeldBy, Player.currentlyHeldObjectServer) = (holder, Player, item);
            return item;
        }

        protected static Vector3 AtHolder(GrabbableObject item, Transform holder) => holder.position + holder.rotation * item.itemProperties.positionOffset;

        protected static Transform Find(GameObject root, string name) =>
            root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        protected int Count(string text) => Log.ToString().Split(text).Length - 1;

        protected static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected:F3}, got {actual:F3}");

        public void Dispose()
        {
            foreach (var c in Cosmetics.spawnedCosmetics.Where(c => c != null))
                UnityEngine.Object.Destroy(c.gameObject);
            UnityEngine.Object.Destroy(Player.gameObject);
            undo.Reverse();
            undo.ForEach(a => a());
        }
    }
}
