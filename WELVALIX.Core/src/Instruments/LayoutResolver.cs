/*
 * Joins the tile placements of one named layout container with catalogue entries to produce flat
 * tile definitions. ResolveContainer finds the container and indexes the catalogue by id. It then
 * maps each placement that finds an entry through ToTileDef, so the output order follows the
 * container's Tiles list. ToTileDef takes the width from the placement and takes kind, title,
 * config and help anchor from the entry. Only banner tiles also take a banner colour and
 * foreground from the entry config.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.Core.Instruments
{
    /// <summary>
    /// Takes a <see cref="TileCatalogue"/> + a <see cref="PanelLayout"/> and produces the
    /// flat <c>List&lt;TileDef&gt;</c> that the container adapter consumes
    /// (tile-catalogue.md §9.2). This is a pure data join — no rendering, no IO.
    ///
    /// Joining is on <c>TileDef.Id == TileEntry.CatalogueId</c>: the placement references
    /// the catalogue entry it instantiates. Banner tiles take their colour/foreground
    /// from the catalogue entry Config ("bannerColour", "bannerForeground").
    /// </summary>
    public static class LayoutResolver
    {
        /// <summary>
        /// Resolve the placements for one container into the flat TileDef list the
        /// container adapter renders. An unknown container is valid — empty box.
        /// </summary>
        public static List<TileDef> ResolveContainer(TileCatalogue catalogue, PanelLayout layout, string containerName)
        {
            var result = new List<TileDef>();
            if (!layout.Containers.TryGetValue(containerName, out var container))
                return result;   // no such container — empty box, not an error

            // Index catalogue entries by id for O(1) join.
            var byId = new Dictionary<string, CatalogueEntry>(catalogue.Catalogue.Count);
            // Entries with a repeated id overwrite earlier ones, so the last duplicate in the
            // catalogue wins.
            foreach (var entry in catalogue.Catalogue)
                byId[entry.Id] = entry;

            // Join each placement to its catalogue entry, in display order.
            foreach (var placement in container.Tiles)
            {
                // Ids match ordinally and case-sensitively under the default comparer. A catalogue
                // id placed twice produces two TileDefs.
                if (!byId.TryGetValue(placement.CatalogueId, out var entry))
                    continue;   // dangling reference — policy decision: skip silently
                result.Add(ToTileDef(entry, placement));
            }

            return result;
        }

        /// <summary>
        /// Convert a catalogue entry + layout placement into a flat <see cref="TileDef"/>.
        /// <c>kind</c> is derived from the <c>type</c> field ("banner", "measurement" and
        /// "actionButton" keep their name; anything else → control). <c>Config</c> and
        /// <c>HelpAnchor</c> fields resolved from the entry.
        /// </summary>
        private static TileDef ToTileDef(CatalogueEntry entry, TileEntry placement)
        {
            // A Size that begins with "144", compared ignoring case, gives "half"; "" or any other
            // value gives "full".
            string width = placement.Size.StartsWith("144", StringComparison.OrdinalIgnoreCase) ? "half" : "full";

            // The match is case-sensitive, so a type written "Banner" becomes a "control" tile.
            string kind = entry.Type switch
            {
                "banner" => "banner",
                "measurement" => "measurement",
                "actionButton" => "actionButton",
                _ => "control",
            };

            // Only banner tiles have their Type blanked and read the banner settings below.
            bool keepType = kind == "banner";
            var def = new TileDef
            {
                Id = entry.Id,
                Kind = kind,
                Type = keepType ? "" : entry.Type,   // Type only meaningful for non-banner tiles
                Title = entry.Title,
                Width = width,
                Config = new Dictionary<string, object>(entry.Config),   // shallow copy — entry is the definition
                Visible = true,
                HelpAnchor = entry.HelpAnchor,
            };

            // Banner colour/foreground from catalogue entry Config.
            if (keepType)
            {
                // A null bannerColour value leaves the existing BannerColour in place, whereas a
                // null bannerForeground sets BannerForeground to null.
                if (entry.Config.TryGetValue("bannerColour", out var bc))
                    def.BannerColour = bc?.ToString() ?? def.BannerColour;
                if (entry.Config.TryGetValue("bannerForeground", out var bf))
                    def.BannerForeground = bf?.ToString();
            }

            return def;
        }
    }
}
