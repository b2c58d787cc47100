/*
 * After the game's own repair by the local player, a Harmony postfix repairs every other damaged
 * piece within AreaRepairRadius of the hovered piece. Each extra piece is charged build stamina
 * and tool durability, and the pass stops when either runs out. Permission checks go through
 * Allowed, which sets _quiet so that a second patch on Player.Message drops any refusal messages
 * raised during the check.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace BuildTweaks;

/// Holding AreaRepairKey while you repair a piece also repairs each other damaged piece around it,
/// each at the build stamina and tool durability that one repair costs.
[HarmonyPatch]
internal static class AreaRepair
{
    private static bool _quiet;
    /// <summary>
    /// Reused buffer for the radius query. It is cleared before each fill so that results from an
    /// earlier repair do not linger.
    /// </summary>
    private static readonly List<Piece> Near = new();

    /// <summary>
    /// Both private game methods are looked up once by name. Either may come back null; the code
    /// then skips the removal check or charges no stamina.
    /// </summary>
    private static readonly System.Reflection.MethodInfo CanRemove =
        AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
    private static readonly System.Reflection.MethodInfo BuildStamina =
        AccessTools.Method(typeof(Player), "GetBuildStamina");

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "Repair")]
    private static void AfterRepair(Player __instance, ItemDrop.ItemData toolItem)
    {
        if (__instance != Player.m_localPlayer || toolItem == null || !Plugin.Held(Plugin.AreaRepairKey.Value)) return;

        Piece source = __instance.GetHoveringPiece();
        if (source == null) return;

        Near.Clear();
        Piece.GetAllPiecesInRadius(source.transform.position, Plugin.AreaRepairRadius.Value, Near);

        int done = 0;
        // Every extra piece costs the same stamina as one build action. Without the method the
        // cost is 0 and the stamina check below never fires.
        float cost = BuildStamina != null ? (float)BuildStamina.Invoke(__instance, null) : 0f;

        foreach (Piece piece in Near)
        {
            if (piece == null || piece == source) continue;

            WearNTear status = piece.GetComponent<WearNTear>();
            // A threshold of 0.999 rather than 1 treats pieces at full health, within float
            // rounding, as undamaged, so they cost nothing.
            if (status == null || status.GetHealthPercentage() >= 0.999f) continue;

            // Stamina is checked before each piece. With 10 stamina and a cost of 4, two pieces
            // are repaired and the third ends the pass.
            if (cost > 0f && !__instance.HaveStamina(cost))
            {
                Hud.instance.StaminaBarEmptyFlash();
                break;
            }
            // A tool worn out by the repairs so far ends the pass too.
            if (toolItem.m_shared.m_useDurability && toolItem.m_durability <= 0f) break;
            if (!Allowed(__instance, piece)) continue;
            // A piece whose Repair returns false costs neither stamina nor durability and is not
            // counted.
            if (!status.Repair()) continue;

            done++;
            piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation,
                null, 1f, -1, __instance.GetZDOID());
            __instance.UseStamina(cost);
            if (toolItem.m_shared.m_useDurability)
                toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        }

        if (done > 0)
        {
            __instance.Message(MessageHud.MessageType.TopLeft,
                "Repaired " + done + " more piece" + (done == 1 ? "" : "s") + " around it");
            Plugin.Debug("[repair] area " + Plugin.AreaRepairRadius.Value + " m around " + source.name +
                         ": " + done + " repaired");
        }
    }

    /// CheckCanRemovePiece messages the player when it refuses; while it is asked from here,
    /// those messages are suppressed.
    private static bool Allowed(Player p, Piece piece)
    {
        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, false, false)) return false;
        if (CanRemove == null) return true;

        _quiet = true;
        // The finally clears _quiet even if the reflected call throws, so later messages are not
        // swallowed.
        try { return (bool)CanRemove.Invoke(p, new object[] { piece }); }
        finally { _quiet = false; }
    }

    /// <summary>
    /// Returning false skips the original Message, so while _quiet is set every message is dropped.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.Message))]
    private static bool Quiet() => !_quiet;
}
