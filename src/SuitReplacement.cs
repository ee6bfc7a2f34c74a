/*
 * Base for the two model replacements, which differ only in the prefab name loaded from the asset
 * bundle. Cosmetic tuning runs on the prefab at load time, and anchor placement runs after the
 * base late update each frame. The eye-height and visor helpers are created lazily and restored on
 * destroy.
 */
using BepInEx.Configuration;
using ModelReplacement;
using UnityEngine;

namespace RickMortyMod
{
    public abstract class SuitReplacement : BodyReplacementBase
    {
        private EyeHeight eyeHeight;
        private HideVisor hideVisor;

        protected abstract string PrefabName { get; }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            var model = Assets.MainAssetBundle.LoadAsset<GameObject>(PrefabName);
            CosmeticTuning.Apply(model, Plugin.Instance.Config);
            return model;
        }

        public override void LateUpdate()
        {
            // The base update runs first, so anchor placement overrides the API's cosmetic
            // positions in the same frame.
            base.LateUpdate();
            CosmeticTuning.PlaceOnAnchors(this);

            // Eye height and item anchors are set up once, on the first frame the replacement
            // model exists.
            if (eyeHeight == null && replacementModel != null)
            {
                eyeHeight = new EyeHeight(this, replacementModel);
                ItemAnchors.Register(this, replacementModel);
            }
            eyeHeight?.Update();
            (hideVisor ??= new HideVisor(this)).Update();
        }

        protected override void OnDestroy()
        {
            // Helpers and cosmetic scales are restored before the base teardown runs.
            eyeHeight?.Restore();
            hideVisor?.Restore();
            CosmeticTuning.OnRemoved(this);
            base.OnDestroy();
        }
    }

    public class MRRICK : SuitReplacement
    {
        protected override string PrefabName => "Rick";
    }

    public class MRMORTY : SuitReplacement
    {
        protected override string PrefabName => "Morty";
    }
}
