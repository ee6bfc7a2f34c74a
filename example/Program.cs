// Does the host's part: starts MoreCompany and the plug-in as BepInEx would, makes a local player
// with cosmetics as the game and MoreCompany would, puts the player in the Rick suit, then Morty,
// runs frames, then takes the suit off.
using System;
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using RickMortyMod;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<MoreCompany.MainClass>();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var player = PlayerControllerB.Spawn(local: true);
var cosmetics = player.gameObject.AddComponent<CosmeticApplication>();
cosmetics.Spawn("example.tophat", CosmeticType.HAT);
cosmetics.Spawn("example.glasses", CosmeticType.HAT);
cosmetics.Spawn("example.scarf", CosmeticType.CHEST);
cosmetics.Spawn("example.watch", CosmeticType.WRIST);
var visor = player.localVisor.GetComponent<Renderer>();

void Show(string what)
{
    Console.WriteLine($"{what}: camera container at {player.cameraContainerTransform.position:F3}, visor shown: {visor.enabled}");
    foreach (var c in cosmetics.spawnedCosmetics)
        Console.WriteLine($"  {c.cosmeticId} at {c.transform.position:F3}, active: {c.gameObject.activeSelf}");
}

Show("Vanilla");
foreach (var suit in new[] { "Rick", "Morty" })
{
    ModelReplacementAPI.SetPlayerSuit(player, suit);
    Engine.Run(150);
    Show(suit);
}
ModelReplacementAPI.RemovePlayerSuit(player);
Engine.Run();
Show("Suit off");
