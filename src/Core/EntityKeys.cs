/*
 * Builds ids for game objects that separate machines compute the same way. Each object's key is
 * the scene name plus a path of sibling-disambiguated names. The key is hashed with FNV-1a, and
 * IdAllocator re-hashes with a numeric suffix whenever an id is already taken.
 */
using System;
using System.Collections.Generic;

namespace EnemySyncRevamped.Core;

public static class EntityKeys
{
    /// <summary>Position of <paramref name="index"/> among entries carrying the same
    /// name, so siblings with equal names get distinct keys.
    /// A unique name is unchanged; repeats become "name~1", "name~2".</summary>
    public static int SameNameIndex(IReadOnlyList<string> siblingNames, int index)
    {
        // Out-of-range indexes throw instead of returning 0.
        if (index < 0 || index >= siblingNames.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        string name = siblingNames[index];
        int position = 0;
        // Only earlier entries count, with a case-sensitive ordinal match. For names A, B, A,
        // index 2 gets 1 and Segment makes it "A~1".
        for (int earlier = 0; earlier < index; earlier++)
        {
            if (string.Equals(siblingNames[earlier], name, StringComparison.Ordinal))
            {
                position++;
            }
        }

        return position;
    }

    public static string Segment(string name, int sameNameIndex)
        => sameNameIndex == 0 ? name : name + "~" + sameNameIndex;

    public static string Key(string sceneName, IEnumerable<string> segmentsFromRoot)
    {
        // For example, scene "S" with segments Root and A~1 gives "S:Root/A~1".
        return sceneName + ":" + string.Join("/", segmentsFromRoot);
    }
}

/// <summary>FNV-1a over the UTF-16 code units of a string, low byte then high
/// byte. Ids computed independently on two machines are equal.</summary>
public static class Fnv1a
{
    private const uint OffsetBasis = 2166136261;
    private const uint Prime = 16777619;

    public static uint Hash(string text)
    {
        uint hash = OffsetBasis;
        // A null string returns the offset basis, the same hash as an empty string.
        if (text == null)
        {
            return hash;
        }

        for (int i = 0; i < text.Length; i++)
        {
            char unit = text[i];
            // Both bytes of each code unit are hashed, low then high, taken arithmetically so the
            // result does not depend on machine byte order.
            hash ^= (byte)(unit & 0xFF);
            hash *= Prime;
            hash ^= (byte)(unit >> 8);
            hash *= Prime;
        }

        return hash;
    }

    /// <summary>The same value viewed as an int (negative for ids with the high
    /// bit set).</summary>
    public static int HashInt(string text) => unchecked((int)Hash(text));
}

/// <summary>Hands out collision-free ids: if a key's hash is already taken, it
/// retries with "key#1", "key#2", ... Processing keys in the same order gives
/// the same ids on every machine.</summary>
public sealed class IdAllocator
{
    private readonly Dictionary<uint, string> _used = new Dictionary<uint, string>();

    public int Count => _used.Count;

    public uint Allocate(string key)
    {
        uint id = Fnv1a.Hash(key);
        int attempt = 1;
        // If "k" is taken, "k#1", then "k#2" and so on are tried until a free id appears. Each id
        // depends on what was allocated before it, hence the order rule.
        while (_used.ContainsKey(id))
        {
            id = Fnv1a.Hash(key + "#" + attempt);
            attempt++;
        }

        _used[id] = key;
        return id;
    }

    public void Clear()
    {
        _used.Clear();
    }
}
