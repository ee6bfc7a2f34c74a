/*
 * Turns off the renderers under the local player's visor and records which ones it turned off, so
 * Restore can turn on just those again. Update runs the check each call, so a renderer that other
 * code turns back on is turned off again on the next call. When the visor object changes, the old
 * renderers are restored first and the new list includes inactive children.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace RickMortyMod
{
    // Hides the helmet's visor rim (the gas-mask frame the game draws around the first-person
    // image) while a suit is worn, and brings it back when the replacement is removed.
    internal sealed class HideVisor
    {
        private static ConfigEntry<bool> enabled;

        public static void Bind(ConfigFile config)
        {
            enabled = config.Bind("Camera", "Hide helmet visor", true,
                "Hide the helmet visor (the gas-mask rim around your first-person view) while you wear one of these suits. Only your own view.");
        }

        private readonly BodyReplacementBase body;
        private Transform visor;
        private Renderer[] renderers;
        private readonly List<Renderer> hidden = new List<Renderer>();

        public HideVisor(BodyReplacementBase body) { this.body = body; }

        public void Update()
        {
            PlayerControllerB pc = body.controller;
            // If any check fails (option off, player dead, no visor, or not the local player), the
            // renderers are turned back on instead.
            if (enabled == null || !enabled.Value || pc == null || pc.isPlayerDead || pc.localVisor == null ||
                GameNetworkManager.Instance == null || pc != GameNetworkManager.Instance.localPlayerController)
            {
                Restore();
                return;
            }
            if (visor != pc.localVisor)
            {
                Restore();
                visor = pc.localVisor;
                renderers = visor.GetComponentsInChildren<Renderer>(true);
            }
            foreach (Renderer r in renderers)
            {
                // Only renderers that were on are recorded, so Restore never turns on one that was
                // already off.
                if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
            }
        }

        public void Restore()
        {
            // The null check skips renderers destroyed since they were hidden.
            foreach (Renderer r in hidden) if (r != null) r.enabled = true;
            hidden.Clear();
        }
    }
}
