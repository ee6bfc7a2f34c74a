/*
 * Checks where held items go relative to the model's Item_Hold anchor. It also checks that a model
 * lacking all its anchors leaves the camera, items and cosmetics unchanged and logs why.
 */
using System.Linq;
using MoreCompany.Cosmetics;
using UnityEngine;
using Xunit;

namespace RickMortyMod.Tests
{
    public class ItemAnchorTests : Host
    {
        [Fact]
        public void ItemOnTheServerHolderGoesOnItemHoldAndOneInTheFirstPersonHolderDoesNot()
        {
            var body = Wear("Rick", 2);
            var firstPerson = Hold(Player.localItemHolder);
            var server = Hold(Player.serverItemHolder);
            body.viewState.emoting = true;
            Engine.Run();

            var anchor = Find(body.replacementModel, "Item_Hold");
            // The server-held item sits at Item_Hold plus its positionOffset turned by the anchor,
            // rotated 90 degrees about y from it; the first-person item stays at its holder.
            Near(anchor.position + anchor.rotation * server.itemProperties.positionOffset, server.transform.position);
            Assert.True(Quaternion.Angle(anchor.rotation * Quaternion.Euler(0, 90, 0), server.transform.rotation) < 0.01f);
            Near(AtHolder(firstPerson, Player.localItemHolder), firstPerson.transform.position);
        }

        [Fact]
        public void ModelWithoutAnchorsChangesNothingAndRunsOn()
        {
            var prefab = Assets.MainAssetBundle.LoadAsset<GameObject>("Morty");
            var anchors = prefab.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name is "Eye_View" or "Item_Hold" || t.name.StartsWith("Cosmetic_")).ToList();
            // The bundle hands out the same prefab object each time, so prefixing an underscore
            // hides the anchors from it. The finally block strips the underscore again so later
            // tests get the anchors back.
            anchors.ForEach(t => t.name = "_" + t.name);
            try
            {
                var hat = Cosmetics.Spawn("test.bowler", CosmeticType.HAT);
                Wear("Morty", 3);
                var item = Hold(Player.serverItemHolder);
                Engine.Run();

                foreach (var line in new[] { "Morty(Clone): no Eye_View anchor, first-person camera height unchanged",
                    "Morty(Clone): no Item_Hold anchor, held items unchanged", "Cosmetics: API placement (no anchors)" })
                    Assert.Contains(line, Log.ToString());
                // 1.52 m is the vanilla camera height, left unchanged when there is no Eye_View
                // anchor.
                Assert.Equal(1.52f, Player.cameraContainerTransform.position.y, 3);
                Near(AtHolder(item, Player.serverItemHolder), item.transform.position);
                Assert.Same(Cosmetics.transform, hat.transform.parent);
            }
            finally
            {
                anchors.ForEach(t => t.name = t.name[1..]);
            }
        }
    }
}
