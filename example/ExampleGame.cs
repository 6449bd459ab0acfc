/*
 * Drives the plug-in as the mod loader and the game would, then shows what it did to the model.
 * Start adds the plug-in before BodyCatalog.Init. Init makes the catalog available, so any
 * callback queued on BodyCatalog.availability by then runs inside Init, with the body already
 * built. Start caches one body, model and language, and Main, Print and the tests all share them.
 * Main lists the model's skins and applies the skins chosen by index. After each one, Print
 * reports the children of the accessory bones, the bone counts of the base skinned renderers, and
 * the body's mesh, material and shader.
 */
using System;
using System.Linq;
using BriteFenMods;
using DynamicSkinBuilder;
using NecroArti;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace NecroArtiExample
{
    // Plays the mod loader's and the game's part on the stand-ins: starts the plug-in, builds
    // MageBody, starts the body catalog and loads a language, then wears the skins whose indices
    // are given on the command line and prints what the model holds after each.
    public class ExampleGame
    {
        /// <summary>
        /// Addressables hands back one object per key, so anything that loads this key gets the
        /// very shader the default materials carry.
        /// </summary>
        public const string ShaderKey = "RoR2/Base/Shaders/HGStandard.shader";
        /// <summary>
        /// The three bones that BuildMageBody puts under chest, and the ones Print looks under for
        /// accessories.
        /// </summary>
        private static readonly string[] accessoryBones = { "lower_arm.l", "lower_arm.r", "head" };
        /// <summary>
        /// Null until the first Start finishes, and never cleared after that.
        /// </summary>
        private static ExampleGame started;

        public GameObject body;
        /// <summary>
        /// The mdlMage child, reached through the body's ModelLocator. Skins are applied to it, and
        /// Print reads it.
        /// </summary>
        public GameObject model;
        public Language language;

        public static void Main(string[] args)
        {
            ExampleGame game = Start();
            // Read after Start, so this holds every skin added while the catalog started. Index 0
            // is the default skin from BuildMageBody.
            SkinDef[] skins = game.model.GetComponent<ModelSkinController>().skins;
            Console.WriteLine("Skins of MageBody:");
            for (int i = 0; i < skins.Length; i++)
            {
                // GetLocalizedStringByToken returns the token itself when the language lacks it,
                // so a skin with no string shows its token twice.
                Console.WriteLine("  " + i + ": " + skins[i].name + " (" + skins[i].nameToken + ") reads \"" + game.language.GetLocalizedStringByToken(skins[i].nameToken) + "\"");
            }
            foreach (string arg in args)
            {
                // Each argument is a skin index. A non-number makes int.Parse throw, and an index
                // past the array throws as well, ending the run.
                SkinDef skin = skins[int.Parse(arg)];
                // Skins are applied in argument order, so the arguments "1 0" wear skin 1 and then
                // go back to the default, with Print run after each.
                skin.Apply(game.model);
                Console.WriteLine("Applied skin " + arg + " (" + skin.name + "):");
                game.Print();
            }
        }

        // The engine starts the plug-in once per process, so later calls hand back the same game.
        public static ExampleGame Start()
        {
            if (started != null) return started;
            // AddComponent runs the plug-in's Start at once, and that happens before the catalog
            // starts, so anything it waits for on the catalog is still pending.
            new GameObject("BepInEx_Manager").AddComponent<NecroArtiPlugin>();
            GameObject body = BuildMageBody();
            // MageBody is the only prefab, so its body index is 0. MakeAvailable inside Init runs
            // the queued callbacks now.
            BodyCatalog.Init(new[] { body });
            Language language = new Language();
            // LoadStrings clears the language first, so anything set before this call is lost.
            language.LoadStrings();
            started = new ExampleGame { body = body, model = body.GetComponent<ModelLocator>().modelTransform.gameObject, language = language };
            return started;
        }

        // A model with an armature, six plain renderers, then the skinned cloth [6] and body [7].
        public static GameObject BuildMageBody()
        {
            GameObject body = new GameObject("MageBody");
            GameObject model = Child(body, "mdlMage");
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            CharacterModel characterModel = model.AddComponent<CharacterModel>();
            GameObject armature = Child(model, "MageArmature");
            GameObject chest = Child(armature, "chest");
            // Five bones in order: armature, chest, lower_arm.l, lower_arm.r, head. The last three
            // are children of chest. Both skinned renderers get this same array object.
            Transform[] bones = new[] { armature, chest }.Concat(accessoryBones.Select(name => Child(chest, name))).Select(bone => bone.transform).ToArray();
            for (int i = 0; i < 6; i++)
            {
                Child(model, "part" + i).AddComponent<Renderer>();
            }
            Shader shader = Addressables.LoadAssetAsync<Shader>(ShaderKey).WaitForCompletion();
            SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinMageDefault";
            defaultSkin.nameToken = "MAGE_SKIN_DEFAULT_NAME";
            defaultSkin.rootObject = model;
            // Index 0 is cloth and index 1 is body, filled by the loop below in meshNames order.
            defaultSkin.rendererInfos = new CharacterModel.RendererInfo[2];
            defaultSkin.meshReplacements = new SkinDef.MeshReplacement[2];
            string[] meshNames = { "cloth", "body" };
            for (int i = 0; i < 2; i++)
            {
                SkinnedMeshRenderer renderer = Child(model, meshNames[i]).AddComponent<SkinnedMeshRenderer>();
                renderer.bones = bones;
                // Each material is named after its mesh, for example "body material", and uses the
                // one shared shader.
                defaultSkin.rendererInfos[i] = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = new Material { name = meshNames[i] + " material", shader = shader } };
                defaultSkin.meshReplacements[i] = new SkinDef.MeshReplacement { renderer = renderer, mesh = new Mesh { name = meshNames[i] + " mesh" } };
            }
            // BodyCatalog.Init later reads this array, so the default skin must be in place before
            // the catalog starts.
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            // Applied before the base renderer infos are taken, so that cloth and body already
            // hold their default materials and meshes when they are copied.
            defaultSkin.Apply(model);
            // Eight entries, in tree order: part0 to part5 with no material, then cloth and body
            // with their default materials.
            characterModel.baseRendererInfos = model.GetComponentsInChildren<Renderer>(true).Select(renderer => new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = renderer.sharedMaterial }).ToArray();
            return body;
        }

        private static GameObject Child(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        /// <summary>
        /// Needs Start to have set model. A missing accessory bone makes FindChildInTree return
        /// null, and the childCount read then throws.
        /// </summary>
        private void Print()
        {
            foreach (string boneName in accessoryBones)
            {
                Transform bone = model.transform.FindChildInTree(boneName);
                Console.Write("  " + boneName + ":");
                for (int i = 0; i < bone.childCount; i++)
                {
                    DynamicBone dynamicBone = bone.GetChild(i).GetComponent<DynamicBone>();
                    // dynamicBone converts to false when the child has none or it was destroyed,
                    // so only live DynamicBones are described.
                    Console.Write(" " + bone.GetChild(i).name + (dynamicBone ? " (DynamicBone root " + dynamicBone.m_Root.name + ", damping " + dynamicBone.m_Damping + ")" : ""));
                }
                // Ends the line that this bone's children were written on.
                Console.WriteLine(bone.childCount == 0 ? " no accessory" : "");
            }
            // Only skinned renderers whose parent is the model itself, so skinned meshes inside
            // accessories are not counted.
            SkinnedMeshRenderer[] baseRenderers = model.GetBaseSkinRenderers();
            Console.WriteLine("  bones: " + string.Join(", ", baseRenderers.Select(renderer => renderer.name + " " + renderer.bones.Length)));
            Console.WriteLine("  baseRendererInfos: " + model.GetComponent<CharacterModel>().baseRendererInfos.Length);
            // The body renderer is last because cloth was added under the model before it.
            // sharedMaterial must be set, or the next line throws.
            SkinnedMeshRenderer bodyRenderer = baseRenderers.Last();
            Console.WriteLine("  body: mesh " + bodyRenderer.sharedMesh.name + ", material " + bodyRenderer.sharedMaterial.name + ", shader " + bodyRenderer.sharedMaterial.shader.name);
        }
    }
}
