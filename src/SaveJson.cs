using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The text of Shipwright's entry in the game's save. JsonUtility writes the root's fields in
    /// their declared order, so the root's "version" comes before any nested object's, where
    /// SaveCodec.PeekVersion finds it; keys missing from older data keep the field initialisers.
    /// </summary>
    internal static class SaveJson
    {
        internal static string Write(ShipwrightSave save) { return JsonUtility.ToJson(save); }

        internal static T Read<T>(string json) { return JsonUtility.FromJson<T>(json); }
    }
}
