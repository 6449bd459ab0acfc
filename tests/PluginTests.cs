/*
 * Runs the plug-in against the example game and checks what it adds. The checks cover the bundle
 * material with the game's shader, the skin placed last in MageBody's controller and in the
 * catalog, a warning and no skin for broken bodies, and the display name. They also cover
 * accessories and bones set up when the skin is worn, not doubled when it is worn again, and taken
 * off when another skin is worn. Tests that change shared statics, the catalog and the bundle's
 * prefab, put them back in finally blocks. CaptureConsole collects what the plug-in logs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BriteFenMods;
using DynamicSkinBuilder;
using NecroArti;
using NecroArtiExample;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NecroArtiTests
{
    // The plug-in keeps its state in statics and the engine starts it once per process, so every
    // test runs on the example's one game and starts from the default skin.
    public class PluginTests
    {
        /// <summary>
        /// The name token under which NecroArtiPlugin.SkinDefs keys the added skin.
        /// </summary>
        private const string Token = "WELREVAN_SKIN_NECROBUNNYSKIN_NAME";
        /// <summary>
        /// The same three bones that ExampleGame builds under chest.
        /// </summary>
        private static readonly string[] accessoryBones = { "lower_arm.l", "lower_arm.r", "head" };
        /// <summary>
        /// Every test instance gets the one cached game, so the plug-in is only started once.
        /// </summary>
        private readonly ExampleGame game = ExampleGame.Start();

        public PluginTests()
        {
            // Wearing the default skin takes off any accessories a previous test left, so each
            // test starts from the bones that BuildMageBody made.
            Skin(0).Apply(game.model);
        }

        [Fact]
        public void StartGivesTheBundleMaterialTheGameShader()
        {
            // rendererInfos[0] is the body entry, as the order checked in CatalogGetsTheSkinLast
            // shows.
            Material material = NecroArtiPlugin.SkinDefs[Token].rendererInfos[0].defaultMaterial;
            Assert.Equal("necrobun", material.name);
            // Addressables returns one object per key, so Assert.Same proves that the material got
            // the game's own shader object.
            Assert.Same(Addressables.LoadAssetAsync<Shader>(ExampleGame.ShaderKey).WaitForCompletion(), material.shader);
        }

        [Fact]
        public void CatalogGetsTheSkinLast()
        {
            SkinDef[] skins = game.model.GetComponent<ModelSkinController>().skins;
            SkinDef skin = skins.Last();
            Assert.Equal("NecroBunnySkin", skin.name);
            Assert.Same(skin, NecroArtiPlugin.SkinDefs[Token]);
            // The catalog holds the controller's very array, so a skin added to one shows in the
            // other.
            Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(game.body)]);
            Assert.Equal("NecroBunnySkinIcon", skin.icon.name);
            // Body comes first, then cloth: the reverse of the default skin's cloth, body order.
            Assert.Equal(new[] { "body: necrobun", "cloth: necrobun" }, skin.rendererInfos.Select(info => info.renderer.name + ": " + info.defaultMaterial.name));
            Assert.Equal(new[] { "body: base body", "cloth: cloth" }, skin.meshReplacements.Select(replacement => replacement.renderer.name + ": " + replacement.mesh.name));
        }

        [Theory]
        [InlineData("no MageBody", "because \"MageBody\" doesn't exist", null)]
        [InlineData("no ModelLocator", "because it doesn't have \"ModelLocator\" component", null)]
        [InlineData("no ModelSkinController", "because it doesn't have \"ModelSkinController\" component", null)]
        [InlineData("two renderers", "Field causing issue: Renderer Infos", "[Error:NecroArti] System.IndexOutOfRangeException")]
        public void BrokenBodyGetsAWarningAndNoSkin(string broken, string warning, string error)
        {
            GameObject body = new GameObject("MageBody");
            GameObject model = new GameObject("mdlMage");
            // Only the no-ModelLocator case leaves the locator off, so that case never reaches the
            // model.
            if (broken != "no ModelLocator") body.AddComponent<ModelLocator>().modelTransform = model.transform;
            // Only the two-renderers case gets a controller, making it the only body with every
            // component. Its model has one Renderer and one SkinnedMeshRenderer, where MageBody
            // has eight renderers.
            ModelSkinController controller = broken == "two renderers" ? model.AddComponent<ModelSkinController>() : null;
            model.AddComponent<Renderer>();
            model.AddComponent<SkinnedMeshRenderer>();
            // Saved so the finally block can put back the skins array that the other tests compare
            // against, since Init builds a new one.
            SkinDef[][] catalogSkins = BodyCatalog.skins;
            string log;
            try
            {
                // An empty prefab list means FindBodyPrefab finds no MageBody.
                BodyCatalog.Init(broken == "no MageBody" ? new GameObject[0] : new[] { body });
                // The private BodyCatalogInit is called by reflection because the catalog is
                // already available, and MakeAvailable does nothing a second time, so no queued
                // callback would run again.
                log = CaptureConsole(() => typeof(NecroArtiPlugin).GetMethod("BodyCatalogInit", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            }
            finally
            {
                // The prefab list goes back to the shared body, then the saved array replaces the
                // one Init just built.
                BodyCatalog.Init(new[] { game.body });
                BodyCatalog.skins = catalogSkins;
            }
            Assert.Contains("[Warning:NecroArti] Failed to add \"NecroBunnySkin\" skin", log);
            Assert.Contains(warning, log);
            if (error != null) Assert.Contains(error, log);
            // SkinDefs still holds only the skin added when the game started.
            Assert.Single(NecroArtiPlugin.SkinDefs);
            // The controller, where one exists, gains no skin. The null cases compare against an
            // empty array.
            Assert.Empty(controller?.skins ?? new SkinDef[0]);
        }

        [Fact]
        public void LoadedLanguageReadsTheDisplayName()
        {
            Language language = new Language();
            language.SetStringByToken(Token, "stale");
            // LoadStrings itself only clears the language, so "NecroBunny" can come only from what
            // runs along with it, and "stale" must not survive.
            language.LoadStrings();
            Assert.Equal("NecroBunny", language.GetLocalizedStringByToken(Token));
        }

        [Fact]
        public void WearingTheSkinPutsTheAccessoriesOnTheirBones()
        {
            // The array that both base skinned renderers share before the skin is worn.
            Transform[] before = game.model.GetBaseSkinRenderers()[0].bones;
            int rendererInfoCount = game.model.GetComponent<CharacterModel>().baseRendererInfos.Length;

            Skin(1).Apply(game.model);

            // One entry per accessory bone, in accessoryBones order: the accessory's name, then
            // damping, elasticity, stiffness and inert.
            var expected = new[] { ("drapeMasterL", 0.356f, 0.1f, 0.1f, 0.496f), ("drapeMasterR", 0.356f, 0.1f, 0.1f, 0.496f), ("VielMaster", 0.353f, 0.125f, 0.14f, 0.611f) };
            var bones = before.ToList();
            for (int i = 0; i < accessoryBones.Length; i++)
            {
                Transform parent = Bone(accessoryBones[i]);
                Assert.Equal(1, parent.childCount);
                Transform accessory = parent.GetChild(0);
                DynamicBone dynamicBone = accessory.GetComponent<DynamicBone>();
                Assert.Equal(expected[i], (accessory.name, dynamicBone.m_Damping, dynamicBone.m_Elasticity, dynamicBone.m_Stiffness, dynamicBone.m_Inert));
                Assert.Same(accessory, dynamicBone.m_Root);
                // Each accessory goes just ahead of its parent. Starting from armature, chest,
                // lower_arm.l, lower_arm.r, head, the three inserts give armature, chest,
                // drapeMasterL, lower_arm.l, drapeMasterR, lower_arm.r, VielMaster, head.
                bones.Insert(bones.IndexOf(parent), accessory);
            }
            // Both base skinned renderers must hold exactly that order.
            Assert.All(game.model.GetBaseSkinRenderers(), renderer => Assert.Equal(bones, renderer.bones));
            // These accessories hold no skinned mesh, so the base renderer infos keep their count.
            Assert.Equal(rendererInfoCount, game.model.GetComponent<CharacterModel>().baseRendererInfos.Length);
        }

        [Fact]
        public void AccessoryRendererGetsABaseRendererInfo()
        {
            // The private bundle is read by reflection. LoadAsset caches each prefab, so the child
            // added below shows in any later load of VielMaster.prefab.
            AssetBundle bundle = (AssetBundle)typeof(NecroArtiPlugin).GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            GameObject veilMesh = new GameObject("VielMesh");
            veilMesh.transform.SetParent(bundle.LoadAsset<GameObject>("VielMaster.prefab").transform, false);
            veilMesh.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material { name = "veil" };
            CharacterModel characterModel = game.model.GetComponent<CharacterModel>();
            int rendererInfoCount = characterModel.baseRendererInfos.Length;
            try
            {
                Skin(1).Apply(game.model);
            }
            finally
            {
                // Detaches VielMesh from the cached prefab even if wearing the skin throws, so
                // later tests see the prefab unchanged. The copy already on the model stays, as
                // the checks below show.
                UnityEngine.Object.Destroy(veilMesh);
            }
            // Exactly one entry is added past the earlier count, and it is for the copied VielMesh
            // renderer.
            CharacterModel.RendererInfo rendererInfo = Assert.Single(characterModel.baseRendererInfos.Skip(rendererInfoCount));
            Assert.Same(Bone("head").GetChild(0).FindChildInTree("VielMesh"), rendererInfo.renderer.transform);
            Assert.Equal("veil", rendererInfo.defaultMaterial.name);

            Skin(0).Apply(game.model);

            // Wearing the default skin removes that entry again.
            Assert.Equal(rendererInfoCount, characterModel.baseRendererInfos.Length);
        }

        [Fact]
        public void WearingTheSkinAgainAddsNothing()
        {
            Skin(1).Apply(game.model);
            Transform[] bones = game.model.GetBaseSkinRenderers()[0].bones;

            Skin(1).Apply(game.model);

            // A second wearing must leave one accessory per bone, not two.
            Assert.All(accessoryBones, name => Assert.Equal(1, Bone(name).childCount));
            // The bone list is unchanged, with no accessory inserted twice.
            Assert.Equal(bones, game.model.GetBaseSkinRenderers()[0].bones);
        }

        [Fact]
        public void ChangingSkinTakesTheAccessoriesOff()
        {
            SkinnedMeshRenderer[] renderers = game.model.GetBaseSkinRenderers();
            // Each renderer's bones before the skin, so the removal can be compared against them.
            Transform[][] before = renderers.Select(renderer => renderer.bones).ToArray();
            Skin(1).Apply(game.model);
            // References are held now because the accessories leave the tree when the default skin
            // is worn.
            GameObject[] accessories = accessoryBones.Select(name => Bone(name).GetChild(0).gameObject).ToArray();
            DynamicBone[] dynamicBones = accessories.Select(accessory => accessory.GetComponent<DynamicBone>()).ToArray();

            Skin(0).Apply(game.model);

            Assert.Equal(before, renderers.Select(renderer => renderer.bones));
            Assert.All(accessoryBones, name => Assert.Equal(0, Bone(name).childCount));
            // The GameObject converts to bool, which is false once destroyed, so this checks that
            // every accessory was destroyed, not only detached.
            Assert.All(accessories, accessory => Assert.False(accessory));
            Assert.All(dynamicBones, dynamicBone => Assert.False(dynamicBone));
        }

        [Fact]
        public void ChangingSkinOnOneModelLeavesTheOther()
        {
            // A second MageBody that is not in the catalog. The game's skins are applied to it
            // directly.
            GameObject other = ExampleGame.BuildMageBody().GetComponent<ModelLocator>().modelTransform.gameObject;
            Transform[] otherBones = other.GetBaseSkinRenderers()[0].bones;
            Skin(1).Apply(game.model);
            Skin(1).Apply(other);
            Transform[] otherWorn = other.GetBaseSkinRenderers()[0].bones;

            Skin(0).Apply(game.model);

            Assert.All(accessoryBones, name => Assert.Equal(0, Bone(name).childCount));
            // Taking the skin off one model must leave the other model's accessories and their
            // DynamicBones alive.
            Assert.All(accessoryBones, name => Assert.True(other.transform.FindChildInTree(name).GetChild(0).GetComponent<DynamicBone>()));
            Assert.Equal(otherWorn, other.GetBaseSkinRenderers()[0].bones);
            // The other model's own default skin, which must take its accessories off and bring
            // back its original bones.
            other.GetComponent<ModelSkinController>().skins[0].Apply(other);
            Assert.Equal(otherBones, other.GetBaseSkinRenderers()[0].bones);
        }

        private SkinDef Skin(int index)
        {
            // Index 0 is the default skin. Index 1 is the plug-in's skin, the only one added after
            // it.
            return game.model.GetComponent<ModelSkinController>().skins[index];
        }

        private Transform Bone(string name)
        {
            // Breadth first from the model, so the first transform with that name nearest the top
            // wins.
            return game.model.transform.FindChildInTree(name);
        }

        private static string CaptureConsole(Action action)
        {
            // The log source and Debug.LogWarning both write through Console, so both are
            // captured. Output is restored even when the action throws, and the exception then
            // propagates with no log returned.
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }
    }
}
