/*
 * Gives conservative base outputs for added item ids that have no built-in entry. The arrays sort
 * the ids into raw materials, naval raw materials, riding and pack animals, and war horses, and a
 * case-insensitive table maps each id to an output per period.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TaleWorlds.Core;

namespace DRADATO.VillageEnterprisePatch {
    /// <summary>Conservative base outputs for inspected native items with no built-in entry.</summary>
    internal static class AddedProductCatalog {
        /// <summary>
        /// Ingots of higher number are given lower output, from 5 for ironIngot1 down to 1 for
        /// ironIngot5 and ironIngot6.
        /// </summary>
        internal static readonly string[] BaseRawItems = { "iron", "charcoal", "ironIngot1", "ironIngot2", "ironIngot3", "ironIngot4", "ironIngot5", "ironIngot6" };
        internal static readonly string[] WarSailsRawItems = { "walrus_tusk", "whale_oil" };
        internal static readonly string[] RidingItems = { "sumpter_horse", "mule", "saddle_horse", "old_horse", "hunter", "pack_camel" };
        internal static readonly string[] WarHorseItems = { "charger", "t3_aserai_horse", "t3_battania_horse", "t3_empire_horse", "t3_khuzait_horse", "t3_sturgia_horse", "t3_vlandia_horse" };

        /// <summary>
        /// The keys ignore case, so "Iron" and "IRON" both find 5. Every id in the four arrays has
        /// an entry here.
        /// </summary>
        private static readonly Dictionary<string, float> BaseOutputs = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase) {
            { "iron", 5f }, { "charcoal", 5f }, { "ironIngot1", 5f }, { "ironIngot2", 4f },
            { "ironIngot3", 3f }, { "ironIngot4", 2f }, { "ironIngot5", 1f }, { "ironIngot6", 1f },
            { "walrus_tusk", 2f }, { "whale_oil", 2f }, { "sumpter_horse", 1f }, { "mule", 1f },
            { "saddle_horse", 1f }, { "old_horse", 1f }, { "hunter", 1f }, { "pack_camel", 1f },
            { "charger", 1f }, { "t3_aserai_horse", 1f }, { "t3_battania_horse", 1f },
            { "t3_empire_horse", 1f }, { "t3_khuzait_horse", 1f }, { "t3_sturgia_horse", 1f },
            { "t3_vlandia_horse", 1f }
        };

        /// <summary>
        /// Returns false and sets output to 0 for an unknown id. A null id throws, as the
        /// Dictionary does.
        /// </summary>
        internal static bool TryGetBaseOutput(string itemId, out float output) {
            return BaseOutputs.TryGetValue(itemId, out output);
        }
    }
}
