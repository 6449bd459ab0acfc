using System.Collections.Generic;
using UnityEngine;

namespace BriteFenMods
{
    public static class TransformExtensions
    {
        // Breadth first, the root itself included.
        public static Transform FindChildInTree(this Transform root, string name)
        {
            Queue<Transform> level = new Queue<Transform>();
            level.Enqueue(root);
            while (level.Count != 0)
            {
                Transform transform = level.Dequeue();
                if (transform.name == name) return transform;
                for (int i = 0; i < transform.childCount; i++)
                {
                    level.Enqueue(transform.GetChild(i));
                }
            }
            return null;
        }

        // The new bones go in at the parent's index, ahead of the parent.
        public static int FindBoneIndex2(this Transform parent, List<Transform> bones)
        {
            return bones.IndexOf(parent);
        }
    }
}
