using UnityEngine;

namespace BuildTweaks;

/// Client-side counts of the items in placed containers near the local player, refreshed at most
/// every 2 s. Keyed by the item's shared name.
internal static class Nearby
{
    private static readonly System.Collections.Generic.Dictionary<string, int> _counts = new();
    /// <summary>
    /// Below any time, so the first Count always refreshes.
    /// </summary>
    private static float _next = -1f;

    /// How many of an item lie in placed containers within BuildCountChestRange that are not
    /// private, or were built by the local player.
    internal static int Count(string itemName)
    {
        Refresh();
        return _counts.TryGetValue(itemName, out int n) ? n : 0;
    }

    private static void Refresh()
    {
        // Unscaled time keeps refreshes going when the game's time scale is 0.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;

        // Cleared first, so with no player or a range of 0 or less every count reads 0.
        _counts.Clear();
        Player p = Player.m_localPlayer;
        float r = Plugin.BuildCountChestRange.Value;
        if (p == null || r <= 0) return;

        Vector3 at = p.transform.position;
        float r2 = r * r;
        long me = p.GetPlayerID();

        // Every ~2 s, a handful of chests in the world -- not a hot path worth caching.
        foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (c == null) continue;
            if ((c.transform.position - at).sqrMagnitude > r2) continue;
            Piece pc = c.GetComponent<Piece>();
            if (pc == null || c.GetComponent<TombStone>() != null) continue; // placed containers, not tombstones
            // Private containers count only when the local player created the piece.
            if (c.m_privacy == Container.PrivacySetting.Private && pc.GetCreator() != me) continue;
            Inventory inv = c.GetInventory();
            if (inv == null) continue;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string name = item.m_shared.m_name;
                _counts.TryGetValue(name, out int n);
                // Stacks add up across slots and chests by shared name: 50 and 30 give 80.
                _counts[name] = n + item.m_stack;
            }
        }
    }
}
