/*
 * Tests the plug-in's start-up: the settings file it writes, the asset bundle it loads, the suits
 * it registers and the Harmony patches it applies. Each test works through members inherited from
 * Host, such as ConfigPath, Log, Player, Wear, Set and Find. The missing-bundle test renames the
 * bundle and must restore and reload it in its finally block, or later tests would run without
 * one.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;
using Xunit;

namespace RickMortyMod.Tests
{
    public class StartTests : Host
    {
        [Fact]
        public void StartWritesSettingsLoadsBundleRegistersSuitsAndPatches()
        {
            var file = File.ReadAllText(ConfigPath);
            foreach (var entry in new[] { "[Debug]", "Cosmetic diagnostics = False", "Eye height diagnostics = False", "[Cosmetics]",
                "Use model anchors = True", "[Cosmetics.Hat]", "[Cosmetics.Chest]", "[Cosmetics.RightForearm]", "[Cosmetics.Hip]",
                "[Cosmetics.LeftShin]", "[Cosmetics.RightShin]", "[Cosmetics.Face]", "Face keywords = glasses,goggle", "Extra face cosmetic ids = ",
                "Never face cosmetic ids = ", "[Camera]", "First person at model eye height = True", "Hide helmet visor = True" })
                Assert.Contains(entry, file);
            // Seven sections each write one Show line: Hat, Chest, RightForearm, Hip, LeftShin,
            // RightShin and Face, so the split yields 8 pieces.
            Assert.Equal(7, file.Split("Show = True").Length - 1);

            Assert.NotNull(Assets.MainAssetBundle.LoadAsset<GameObject>("Rick"));
            Assert.IsType<MRRICK>(Wear("Rick"));
            Assert.IsType<MRMORTY>(Wear("Morty"));

            // Only type and method name are compared, so overloads of one method give the same
            // string.
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            foreach (var method in new[] { "Update", "LateUpdate", "BeginGrabObject", "SetHoverTipAndCurrentInteractTrigger", "Interact_performed" })
                Assert.Contains("PlayerControllerB." + method, patched);
            Assert.Contains("GrabbableObject.GetItemFloorPosition", patched);
            Assert.Contains("GrabbableObject.LateUpdate", patched);
        }

        [Fact]
        public void MissingBundleIsLoggedAsAnError()
        {
            // The bundle is looked for beside the plug-in's assembly.
            var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Assets.BundleName);
            File.Move(path, path + ".away");
            try
            {
                Assets.PopulateAssets();
                Assert.Null(Assets.MainAssetBundle);
                Assert.Contains("[Error  :RickMortyMod] Asset bundle not found", Log.ToString());
            }
            finally
            {
                File.Move(path + ".away", path);
                // Reloading restores MainAssetBundle for the other tests.
                Assets.PopulateAssets();
            }
        }

        [Fact]
        public void WearingASuitGivesItsModelWithRotationOffsetsAndTheEditedShowSetting()
        {
            // Hat is first set to shown, so a false value later can only come from the file edit;
            // the regex's [^\[]* cannot cross the next section header, so only Hat's Show changes.
            Set("Cosmetics.Hat", "Show", true);
            // Edited in the file, as a user does, after the plug-in started.
            File.WriteAllText(ConfigPath, Regex.Replace(File.ReadAllText(ConfigPath), @"(\[Cosmetics\.Hat\][^\[]*Show = )True", "${1}False"));
            var body = Wear("Rick");

            Assert.Equal("Rick(Clone)", body.replacementModel.name);
            Assert.Same(Player, body.controller);
            Assert.Contains("Cosmetics: using model anchors", Log.ToString());
            // Hat anchors to Head, and the other cosmetics map to the bones checked below.
            Assert.False(Find(body.replacementModel, "Head").GetComponent<RotationOffset>().RenderMCC);
            foreach (var bone in new[] { "UpperChest", "RightLowerArm", "Hips", "LeftLowerLeg", "RightLowerLeg" })
                Assert.True(Find(body.replacementModel, bone).GetComponent<RotationOffset>().RenderMCC);
            // The Chest cosmetic uses UpperChest, so the plain Chest bone gets no offset.
            Assert.Null(Find(body.replacementModel, "Chest").GetComponent<RotationOffset>());

            ModelReplacementAPI.RemovePlayerSuit(Player);
            // Unity's == reports a destroyed object as null, which Assert.Null would not.
            Assert.True(body.replacementModel == null);
        }
    }
}
