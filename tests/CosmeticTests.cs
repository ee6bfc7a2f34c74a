/*
 * Checks how MoreCompany cosmetics behave once a Rick or Morty suit is worn. Each test spawns
 * cosmetics on a CosmeticApplication, changes settings with Set, wears a suit with Wear and
 * advances frames with Engine.Run. It then checks positions, rotations, scales, layers, active
 * flags or log lines.
 */
using GameNetcodeStuff;
using ModelReplacement;
using MoreCompany.Cosmetics;
using UnityEngine;
using Xunit;

namespace RickMortyMod.Tests
{
    public class CosmeticTests : Host
    {
        [Fact]
        public void CosmeticIsPlacedOnItsAnchorAndGetsItsBaseScaleBack()
        {
            var hat = Cosmetics.Spawn("test.tophat", CosmeticType.HAT);
            hat.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);
            var body = Wear("Rick");
            // The anchor is turned and scaled only after the suit is on, so the next frame shows
            // that placement follows the anchor's current transform.
            var anchor = Find(body.replacementModel, "Cosmetic_Hat");
            anchor.localRotation = Quaternion.Euler(0, 90, 0);
            anchor.localScale = new Vector3(1, 2, 3);
            Engine.Run();

            Assert.Null(hat.transform.parent);
            Near(anchor.position, hat.transform.position);
            Assert.True(Quaternion.Angle(anchor.rotation * Quaternion.Euler(270, 0, 0), hat.transform.rotation) < 0.01f);
            // The hat has no parent, so localScale is its world scale: base 0.5 times the anchor's
            // scale along the hat's own axes. The extra 270 degrees about x sends the hat's x to
            // the anchor's x (1), its y to the anchor's z (3) and its z to the anchor's y (2),
            // giving (0.5, 1.5, 1).
            Near(new Vector3(0.5f, 1.5f, 1f), hat.transform.localScale);
            // The hat's mesh is on the model's layer while the player is not emoting, and on the
            // visible layer while emoting.
            Assert.Equal(body.viewState.ModelLayer, Find(hat.gameObject, "mesh").gameObject.layer);
            body.viewState.emoting = true;
            Engine.Run();
            Assert.Equal(body.viewState.VisibleLayer, Find(hat.gameObject, "mesh").gameObject.layer);

            // Taking the suit off gives the hat its base scale of 0.5 back.
            ModelReplacementAPI.RemovePlayerSuit(Player);
            Near(new Vector3(0.5f, 0.5f, 0.5f), hat.transform.localScale);
        }

        [Fact]
        public void HeadCosmeticsGoToTheFaceAnchorByTheFaceRules()
        {
            // The extra list holds blanks and spaces around one id written in another case, and
            // "test.pepe" must still reach the face anchor.
            Set("Cosmetics.Face", "Extra face cosmetic ids", " ,test.Pepe,, ");
            Set("Cosmetics.Face", "Never face cosmetic ids", "test.eyepatch");
            // Neither list names test.CoolGlasses or builtin.fancypants, yet both are expected at
            // the face anchor; the never-listed eyepatch and the empty id stay at the hat anchor.
            var keyword = Cosmetics.Spawn("test.CoolGlasses", CosmeticType.HAT);
            var extra = Cosmetics.Spawn("test.pepe", CosmeticType.HAT);
            var builtin = Cosmetics.Spawn("builtin.fancypants", CosmeticType.HAT);
            var never = Cosmetics.Spawn("test.eyepatch", CosmeticType.HAT);
            var empty = Cosmetics.Spawn("", CosmeticType.HAT);
            Cosmetics.spawnedCosmetics.Add(null);
            var body = Wear("Rick");

            foreach (var face in new[] { keyword, extra, builtin })
                Near(Find(body.replacementModel, "Cosmetic_Face").position, face.transform.position);
            foreach (var hat in new[] { never, empty })
                Near(Find(body.replacementModel, "Cosmetic_Hat").position, hat.transform.position);

            // With the face slot hidden, wearing Morty deactivates the face cosmetic but not the
            // one at the hat anchor.
            Set("Cosmetics.Face", "Show", false);
            Wear("Morty");
            Assert.False(keyword.gameObject.activeSelf);
            Assert.True(never.gameObject.activeSelf);
        }

        [Fact]
        public void WristHiddenSlotsAndUnsyncedCosmeticsAreDeactivated()
        {
            Set("Cosmetics.Chest", "Show", false);
            var wrist = Cosmetics.Spawn("test.watch", CosmeticType.WRIST);
            var chest = Cosmetics.Spawn("test.scarf", CosmeticType.CHEST);
            var hip = Cosmetics.Spawn("test.belt", CosmeticType.HIP);
            Wear("Rick");
            Assert.False(wrist.gameObject.activeSelf);
            Assert.False(chest.gameObject.activeSelf);
            Assert.True(hip.gameObject.activeSelf);

            // A non-local player's cosmetics are deactivated when cosmeticsSyncOther is off, while
            // the local player's stay active.
            var other = PlayerControllerB.Spawn(local: false);
            var otherHip = other.gameObject.AddComponent<CosmeticApplication>().Spawn("test.belt", CosmeticType.HIP);
            ModelReplacementAPI.SetPlayerSuit(other, "Rick");
            Set(MoreCompany.MainClass.cosmeticsSyncOther, false);
            Engine.Run();
            Assert.True(hip.gameObject.activeSelf);
            Assert.False(otherHip.gameObject.activeSelf);
            Object.Destroy(other.gameObject);
            Object.Destroy(otherHip.gameObject);
        }

        [Fact]
        public void CosmeticsFollowTheDeadBody()
        {
            var hat = Cosmetics.Spawn("test.cap", CosmeticType.HAT);
            var body = Wear("Rick");
            Player.isPlayerDead = true;
            Engine.Run();
            // The dead body moves after its first frame, and the hat must catch up on the next
            // frame.
            body.replacementDeadBody.transform.position = new Vector3(3, 0, 1);
            Engine.Run();
            Near(Find(body.replacementDeadBody, "Cosmetic_Hat").position, hat.transform.position);
        }

        [Fact]
        public void ModelAnchorsOffLeavesCosmeticsToTheApi()
        {
            Set("Cosmetics", "Use model anchors", false);
            var hat = Cosmetics.Spawn("test.beanie", CosmeticType.HAT);
            Wear("Rick", 3);
            Assert.Contains("Cosmetics: API placement (no anchors)", Log.ToString());
            Assert.Same(Cosmetics.transform, hat.transform.parent);
        }

        [Fact]
        public void DiagnosticsReportEachCosmeticOnceAndDumpTheSceneFourTimesWhileEmoting()
        {
            Set("Debug", "Cosmetic diagnostics", true);
            Cosmetics.Spawn("test.crown", CosmeticType.HAT);
            Cosmetics.Spawn("test.sash", CosmeticType.CHEST);
            Wear("Rick", 120);
            // 120 frames give no AnchorDiag line, and 200 more give two, one for each spawned
            // cosmetic.
            Assert.Equal(0, Count("[AnchorDiag]"));
            Engine.Run(200);
            Assert.Equal(2, Count("[AnchorDiag]"));
            Assert.Equal(0, Count("[SceneDump"));

            // An active camera named EmoteCamera starts the scene dumps: one on the next frame,
            // none in the 179 after, three more in the next 540 and then none. That is at most
            // four, at least 180 frames apart.
            var emoteCamera = new GameObject("EmoteCamera").AddComponent<Camera>();
            Engine.Run();
            Assert.Equal(1, Count("] cameras: "));
            Engine.Run(179);
            Assert.Equal(1, Count("] cameras: "));
            Engine.Run(180 * 3);
            Assert.Equal(4, Count("] cameras: "));
            Engine.Run(180);
            Assert.Equal(4, Count("] cameras: "));
            Object.Destroy(emoteCamera.gameObject);
        }
    }
}
