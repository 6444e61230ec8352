using UnityEngine;

public static class Extensions
{
    /// <summary>
    /// Depth-first search for a transform with the given name, starting with the target itself.
    /// </summary>
    public static Transform Search(this Transform target, string name)
    {
        // Ordinal comparison, so the match is case-sensitive and exact.
        if (string.CompareOrdinal(target.name, name) == 0)
            return target;

        for (int i = 0; i < target.childCount; i++)
        {
            Transform result = Search(target.GetChild(i), name);
            if (result != null)
                return result;
        }

        return null;
    }
}
