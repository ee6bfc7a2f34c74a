// Stand-in for ModelReplacementAPI: suits registered to body replacement types, host calls that put
// a player in a suit or take it off, BodyReplacementBase (the worn model, the local player's view
// model and the dead body), ViewStateManager and RotationOffset. Only the members that are called.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> suits = new();

        // True when MoreCompany is loaded.
        public static bool moreCompanyPresent => Object.FindObjectOfType<MoreCompany.MainClass>() != null;

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type) => suits[suitNameToReplace] = type;

        // The body replacement worn before is removed, then the suit's type is added to the player.
        public static BodyReplacementBase SetPlayerSuit(PlayerControllerB player, string suit)
        {
            RemovePlayerSuit(player);
            return (BodyReplacementBase)player.gameObject.AddComponent(suits[suit]);
        }

        public static void RemovePlayerSuit(PlayerControllerB player) => Object.Destroy(player.GetComponent<BodyReplacementBase>());
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel, replacementViewModel, replacementDeadBody;
        public ViewStateManager viewState;
        private GameObject prefab;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            viewState = GetComponent<ViewStateManager>() ?? gameObject.AddComponent<ViewStateManager>();
            prefab = LoadAssetsAndReturnModel();
            replacementModel = Object.Instantiate(prefab);
            if (viewState.localPlayer)
                replacementViewModel = Object.Instantiate(prefab);
        }

        // The model and view model are kept at the player; a player who dies gets a dead body of the model.
        public virtual void LateUpdate()
        {
            if (controller.isPlayerDead && replacementDeadBody == null)
            {
                replacementDeadBody = Object.Instantiate(prefab);
                replacementDeadBody.transform.position = controller.transform.position;
            }
            foreach (var model in new[] { replacementModel, replacementViewModel })
                if (model != null)
                    model.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        }

        protected virtual void OnDestroy()
        {
            Object.Destroy(replacementModel);
            Object.Destroy(replacementViewModel);
            Object.Destroy(replacementDeadBody);
        }
    }

    public enum ViewState { None, ThirdPerson, FirstPerson }

    // First person for the local player, third person for others and while the host says the player emotes.
    public class ViewStateManager : MonoBehaviour
    {
        public bool emoting;

        public bool localPlayer => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == GetComponent<PlayerControllerB>();
        // The layer that the local camera doesn't draw in first person, and the one that every camera draws.
        public int ModelLayer => 23;
        public int VisibleLayer => 0;

        public ViewState GetViewState() => localPlayer && !emoting ? ViewState.FirstPerson : ViewState.ThirdPerson;
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class RotationOffset : MonoBehaviour
    {
        public Quaternion offset = Quaternion.identity;
        public bool RenderMCC = true;
        public Vector3 MCCPosition;
        public Quaternion MCCRotation = Quaternion.identity;
    }
}
