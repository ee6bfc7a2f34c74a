/*
 * Checks that, while a suit is worn, the local first-person camera container settles at the
 * model's Eye_View anchor, and the view model or arms and the visor target move with it. It also
 * checks that the vanilla 1.52 m comes back for the terminal, the start lever, a dead or non-local
 * player, the setting off or the suit removed. Held-item placement, the drop start point and visor
 * hiding are covered too.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace RickMortyMod.Tests
{
    public class EyeHeightTests : Host
    {
        private float CameraHeight => Player.cameraContainerTransform.position.y;

        [Fact]
        public void CameraConvergesToTheEyeHeightWithItsFloorAndKeepsVanillaInTheTerminalAndAtTheLever()
        {
            Set("Debug", "Eye height diagnostics", true);
            var body = Wear("Morty", 60);
            Assert.InRange(Count("[EyeDiag]"), 2, 3);
            Engine.Run(90);
            // Morty's eyes sit 0.43 m below the vanilla 1.52 m, so the camera settles at 1.09 m,
            // and the log reports a move of -0.43 m.
            Assert.Equal(1.09f, CameraHeight, 3);
            Assert.Contains("Eye height (Morty(Clone)): first-person camera moved -0.43 m to the model's eyes; arms moved with it: view model, visor: yes", Log.ToString());

            // With the anchor lowered to 0.1 m, the camera goes down only to 0.25 m.
            Find(body.replacementModel, "Eye_View").position = new Vector3(0, 0.1f, 0);
            Engine.Run(150);
            Assert.Equal(0.25f, CameraHeight, 3);

            var lever = new GameObject("StartGameLever").AddComponent<StartMatchLever>();
            lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
            (Player.inSpecialInteractAnimation, Player.currentTriggerInAnimationWith) = (true, lever.triggerScript);
            Engine.Run(150);
            Assert.Equal(1.52f, CameraHeight, 3);
            Player.inSpecialInteractAnimation = false;
            Engine.Run(150);
            Assert.Equal(0.25f, CameraHeight, 3);
            Player.inTerminalMenu = true;
            Engine.Run(150);
            Assert.Equal(1.52f, CameraHeight, 3);
            Object.Destroy(lever.gameObject);
        }

        [Fact]
        public void PlayerMethodsWriteTheShiftAgainAfterAnotherWriter()
        {
            Wear("Rick", 10);
            Player.cameraContainerTransform.localPosition = new Vector3(0, 1.6f, 0);
            Player.localVisorTargetPoint.localPosition = new Vector3(0, 1.6f, 0.05f);
            // BeginGrabObject applies the shift again on top of the other writer's 1.6 m. Rick's
            // 0.26 m lift then gives 1.86 m for both the camera and the visor target.
            Player.BeginGrabObject();
            Assert.Equal(1.86f, CameraHeight, 3);
            Assert.Equal(1.86f, Player.localVisorTargetPoint.position.y, 3);
        }

        [Fact]
        public void ViewModelIsLiftedOrTheArmsWhenThereIsNone()
        {
            var body = Wear("Rick", 10);
            // The view model takes the 0.26 m lift while the arms stay at 0; with the view model
            // gone the arms take the lift, unless localArmsMatchCamera is set.
            Assert.Equal(0.26f, body.replacementViewModel.transform.position.y, 3);
            Assert.Equal(0f, Player.localArmsTransform.position.y, 3);
            Object.Destroy(body.replacementViewModel);
            Engine.Run();
            Assert.Equal(0.26f, Player.localArmsTransform.position.y, 3);
            Player.localArmsMatchCamera = true;
            Engine.Run();
            Assert.Equal(0f, Player.localArmsTransform.position.y, 3);
        }

        [Fact]
        public void ShiftIsUndoneForADeadOrOtherPlayerOrSettingOffAndWhenTheSuitComesOff()
        {
            var body = Wear("Morty", 10);
            // A dead player gets the vanilla camera and visor heights and an unlifted view model.
            Player.isPlayerDead = true;
            Engine.Run();
            Assert.Equal(1.52f, CameraHeight, 3);
            Assert.Equal(1.52f, Player.localVisorTargetPoint.position.y, 3);
            Assert.Equal(0f, body.replacementViewModel.transform.position.y, 3);

            Player.isPlayerDead = false;
            Set("Camera", "First person at model eye height", false);
            Engine.Run();
            Assert.Equal(1.52f, CameraHeight, 3);

            Set("Camera", "First person at model eye height", true);
            // Spawning a second local player leaves Player no longer local, so its shift is
            // undone; the line after the destroy makes Player local again.
            var other = PlayerControllerB.Spawn(local: true);
            Engine.Run();
            Assert.Equal(1.52f, CameraHeight, 3);
            Object.Destroy(other.gameObject);
            GameNetworkManager.Instance.localPlayerController = Player;

            Engine.Run(10);
            Assert.Equal(1.09f, CameraHeight, 3);
            // Taking the suit off keeps a height another writer set (1.3 m) and puts the visor
            // target back at 1.52 m.
            Player.cameraContainerTransform.localPosition = new Vector3(0, 1.3f, 0);
            ModelReplacementAPI.RemovePlayerSuit(Player);
            Assert.Equal(1.3f, CameraHeight, 3);
            Assert.Equal(1.52f, Player.localVisorTargetPoint.position.y, 3);
        }

        [Fact]
        public void HeldItemFollowsTheViewModelsHandsInFirstPersonOnly()
        {
            Set("Debug", "Eye height diagnostics", true);
            var body = Wear("Rick", 10);
            var item = Hold(Player.localItemHolder);
            Engine.Run();
            var hands = body.replacementViewModel.GetComponentInChildren<Animator>();
            // These are the offsets from the vanilla arm bones to the view model's hands. A
            // one-handed item moves by the right-hand offset, a two-handed one by the mean of
            // both, and neither moves while emoting.
            Vector3 right = hands.GetBoneTransform(HumanBodyBones.RightHand).position - Player.thisPlayerModelArms.bones[1].position;
            Vector3 left = hands.GetBoneTransform(HumanBodyBones.LeftHand).position - Player.thisPlayerModelArms.bones[0].position;
            Near(AtHolder(item, Player.localItemHolder) + right, item.transform.position);
            Assert.Contains("[EyeItem] test item: placed", Log.ToString());

            item.itemProperties.twoHandedAnimation = true;
            Engine.Run();
            Near(AtHolder(item, Player.localItemHolder) + (left + right) / 2, item.transform.position);

            body.viewState.emoting = true;
            Engine.Run();
            Near(AtHolder(item, Player.localItemHolder), item.transform.position);
        }

        [Fact]
        public void DropStartsAboveTheHoldPointOnlyWhileShiftedAndWithNoStartGiven()
        {
            Wear("Rick", 10);
            var item = Hold(Player.localItemHolder);
            Engine.Run();
            // The drop starts 0.15 m above the hold point only when no start is given and the suit
            // is on.
            Near(AtHolder(item, Player.localItemHolder) + Vector3.up * 0.15f, item.GetItemFloorPosition());
            Near(new Vector3(1, 2, 3), item.GetItemFloorPosition(new Vector3(1, 2, 3)));
            ModelReplacementAPI.RemovePlayerSuit(Player);
            Near(item.transform.position, item.GetItemFloorPosition());
        }

        [Fact]
        public void VisorRenderersAreHiddenAndOnlyThoseAreShownAgain()
        {
            var visor = Player.localVisor.GetComponent<Renderer>();
            var rim = new GameObject("rim").AddComponent<Renderer>();
            rim.transform.SetParent(Player.localVisor, false);
            rim.enabled = false;
            Wear("Rick");
            Assert.False(visor.enabled);
            Player.isPlayerDead = true;
            Engine.Run();
            Assert.True(visor.enabled);
            Player.isPlayerDead = false;
            Set("Camera", "Hide helmet visor", false);
            Engine.Run();
            Assert.True(visor.enabled);
            Set("Camera", "Hide helmet visor", true);
            Engine.Run();
            Assert.False(visor.enabled);
            ModelReplacementAPI.RemovePlayerSuit(Player);
            Assert.True(visor.enabled);
            // The rim was already off before the suit went on, and it stays off: only the
            // renderers that were hidden are shown again.
            Assert.False(rim.enabled);
        }
    }
}
