// Stand-in for the game's classes that the plug-in uses (GameNetcodeStuff.PlayerControllerB,
// GrabbableObject, Item, StartMatchLever, InteractTrigger, GameNetworkManager): the fields that are
// read, the player's own methods (empty here), a held item put at its holder each frame, and a
// player built as the game builds one (PlayerControllerB.Spawn).
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Transform cameraContainerTransform, localVisor, localVisorTargetPoint, localArmsTransform, localItemHolder, serverItemHolder;
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public bool localArmsMatchCamera, isPlayerDead, isCrouching, inTerminalMenu, inSpecialInteractAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public GrabbableObject currentlyHeldObjectServer;

        private void Update() { }
        private void LateUpdate() { }
        public void BeginGrabObject() { }
        public void SetHoverTipAndCurrentInteractTrigger() { }
        public void Interact_performed() { }

        // The camera container holds the gameplay camera 1.52 m above the feet; the visor, its
        // target point, the first-person arms (bones hand.L, hand.R, the local item holder in the
        // right hand) and the server item holder sit beside it. The local player becomes
        // GameNetworkManager's local player controller.
        public static PlayerControllerB Spawn(bool local)
        {
            var pc = new GameObject("Player").AddComponent<PlayerControllerB>();
            Transform Child(string name, Transform parent, float x, float y, float z)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent ?? pc.transform, false);
                t.localPosition = new Vector3(x, y, z);
                return t;
            }
            pc.cameraContainerTransform = Child("CameraContainer", null, 0, 1.52f, 0);
            pc.gameplayCamera = Child("MainCamera", pc.cameraContainerTransform, 0, 0, 0).gameObject.AddComponent<Camera>();
            pc.localVisor = Child("ScavengerHelmet", null, 0, 1.52f, 0.05f);
            pc.localVisor.gameObject.AddComponent<Renderer>();
            pc.localVisorTargetPoint = Child("VisorTargetPoint", null, 0, 1.52f, 0.05f);
            pc.localArmsTransform = Child("ScavengerModelArmsOnly", null, 0, 0, 0);
            pc.thisPlayerModelArms = pc.localArmsTransform.gameObject.AddComponent<SkinnedMeshRenderer>();
            pc.thisPlayerModelArms.bones = new[] { Child("hand.L", pc.localArmsTransform, -0.2f, 1.25f, 0.4f), Child("hand.R", pc.localArmsTransform, 0.2f, 1.25f, 0.4f) };
            pc.localItemHolder = Child("LocalItemHolder", pc.thisPlayerModelArms.bones[1], 0, 0, 0.05f);
            pc.serverItemHolder = Child("ServerItemHolder", null, 0.3f, 1f, 0.2f);
            if (local)
                (GameNetworkManager.Instance ?? new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>()).localPlayerController = pc;
            return pc;
        }
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class Item
{
    public string itemName;
    public bool twoHandedAnimation;
    public Vector3 positionOffset, rotationOffset;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;

    // A held item is put at its holder each frame, as the game does.
    public void LateUpdate()
    {
        if (parentObject == null)
            return;
        transform.rotation = parentObject.rotation * Quaternion.Euler(itemProperties.rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * itemProperties.positionOffset;
    }

    // Where a dropped item starts to fall: the given start, or the item's own position when none is given.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default) =>
        startPosition == Vector3.zero ? transform.position : startPosition;
}

public class StartMatchLever : MonoBehaviour
{
    public InteractTrigger triggerScript;
}

public class InteractTrigger : MonoBehaviour { }
