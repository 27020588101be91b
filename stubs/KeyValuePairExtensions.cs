// Stand-in for what Unity's .NET profile has and .NET Framework 4.8 lacks: deconstructing a
// KeyValuePair, as `foreach ((int _, Worker worker) in dictionary)` does.
using System.Collections.Generic;

public static class KeyValuePairExtensions
{
    public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
