/*
 * Maps internal character names to public display names and defines a component that records a
 * remote player's id and seated state. The name table and the component share no state, and the
 * table falls back to the given name when it has no entry.
 */
using UnityEngine;

public static class BlockvillePublicNames
{
    public static string Character(string internalName)
    {
        // Matching is exact and case-sensitive, so "mario" or null reach the default case and are
        // returned unchanged.
        switch (internalName)
        {
            case "Batman":
                return "Night Glider";
            case "Gandalf":
                return "Grey Wanderer";
            case "Link":
                return "Forest Hero";
            case "Luigi":
                return "Green Plumber";
            case "Mandalorian":
                return "Jetpack Ranger";
            case "Mario":
                return "Red Plumber";
            case "Mega Man":
                return "Mega Bot";
            case "Pikachu":
                return "Spark Critter";
            case "Samus":
                return "Space Hunter";
            case "Spider-Man":
                return "Spider Guy";
            case "Zelda":
                return "Forest Princess";
            default:
                return internalName;
        }
    }
}

public sealed class BlockvilleRemotePlayerProxy : MonoBehaviour
{
    public ulong PlayerId { get; private set; }
    public bool IsSeated { get; private set; }

    /// <summary>
    /// The setters are private, so this is the only way other classes can set these values, and
    /// each call replaces both.
    /// </summary>
    public void Configure(ulong playerId, bool isSeated)
    {
        PlayerId = playerId;
        IsSeated = isSeated;
    }
}
