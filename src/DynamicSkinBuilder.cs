using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicSkinBuilder
{
    public static class Utils
    {
        // Instantiate appends "(Clone)" to the copy's name.
        public static string RemoveCloneNaming(string name)
        {
            return name.Replace("(Clone)", "");
        }

        // The skinned renderers that sit directly under the model: the base model's own meshes.
        public static SkinnedMeshRenderer[] GetBaseSkinRenderers(this GameObject modelObject)
        {
            return modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(renderer => renderer.transform.parent == modelObject.transform).ToArray();
        }

        // The transform and every transform below it, depth first, without the "_end" leaves.
        public static Transform[] BoneArrayBuilder(this Transform root)
        {
            return DepthFirst(root).Where(bone => !bone.name.EndsWith("_end")).ToArray();
        }

        public static Transform GetArmature(this GameObject gameObject)
        {
            return DepthFirst(gameObject.transform).FirstOrDefault(bone => bone.name.ToLower().Contains("armature"));
        }

        private static IEnumerable<Transform> DepthFirst(Transform root)
        {
            yield return root;
            for (int i = 0; i < root.childCount; i++)
            {
                foreach (Transform bone in DepthFirst(root.GetChild(i))) yield return bone;
            }
        }
    }
}
