/*
 * Turns the plugin settings into one CSS string for the layout of the home and library pages. Css
 * appends one block per setting in a fixed order: card zoom, card titles, section spacing, content
 * width, then header style. A block is left out when its setting has the default or an
 * unrecognised value, so the default configuration yields only the heading comment. Width and
 * header rules are prefixed with Desktop so the TV and mobile layouts keep their own look.
 */
using System.Globalization;
using System.Text;
using Jellyfin.Plugin.BetterJellyfin.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Aufbau und Abstand der Startseite. Inhaltsbreite und Kopfleiste wirken nur
/// im Browser-Auftritt (`html:not(.layout-tv):not(.layout-mobile)`).
/// </summary>
public static class AppearanceLayout
{
    /// <summary>
    /// Only cards sitting directly inside horizontal scroll rows are matched, so zoom and title
    /// rules leave cards in other grids alone.
    /// </summary>
    private const string Rows = ".itemsContainer.scrollSlider > .card";
    private const string Desktop = "html:not(.layout-tv):not(.layout-mobile)";
    private const string Header = Desktop + " .skinHeader, " + Desktop + " header.MuiAppBar-root";
    private const string Titles = ".itemsContainer.scrollSlider > .card .cardText, .itemsContainer.scrollSlider > .card .cardFooter";
    /// <summary>
    /// Focus-within pairs with hover so titles also appear when a card is reached by keyboard or
    /// remote focus, not only by the mouse.
    /// </summary>
    private const string TitlesShown = ".itemsContainer.scrollSlider > .card:hover .cardText, .itemsContainer.scrollSlider > .card:hover .cardFooter, .itemsContainer.scrollSlider > .card:focus-within .cardText, .itemsContainer.scrollSlider > .card:focus-within .cardFooter";

    /// <summary>Erzeugt die Stilregeln für Aufbau und Abstand aus den Einstellungen.</summary>
    public static string Css(PluginConfiguration config)
    {
        var result = new StringBuilder("/* Layout (Better-Jellyfin) */\n");

        // The size is a percentage held to 70..150, and 100 adds no rule. For example, 250 becomes
        // 150 and emits "zoom: 1.5", and 85 emits "zoom: 0.85". The invariant culture keeps a dot
        // as the decimal separator on any server locale.
        int size = Math.Clamp(config.LayoutCardSize, 70, 150);
        if (size != 100)
        {
            result.Append(Rows).Append(" { zoom: ")
                .Append((size / 100.0).ToString("0.##", CultureInfo.InvariantCulture))
                .Append("; }\n");
        }

        // "Show" and any unknown value add nothing, which leaves titles as the page already shows
        // them.
        result.Append(config.LayoutCardTitles switch
        {
            "Hide" => Titles + " { display: none !important; }\n",
            "Hover" => Titles + " { opacity: 0; transition: opacity .2s ease; }\n" + TitlesShown + " { opacity: 1; }\n",
            _ => string.Empty,
        });

        result.Append(config.LayoutDensity switch
        {
            "Compact" => ".homeSectionsContainer > .verticalSection, .libraryPage .verticalSection { margin-bottom: .4em !important; }\n"
                + ".homeSectionsContainer .sectionTitleContainer { padding-top: 0 !important; padding-bottom: 0 !important; }\n",
            "Airy" => ".homeSectionsContainer > .verticalSection, .libraryPage .verticalSection { margin-bottom: 2.4em !important; }\n"
                + ".homeSectionsContainer .sectionTitleContainer { padding-top: .6em !important; padding-bottom: .4em !important; }\n",
            _ => string.Empty,
        });

        // Zero means no width cap, as for "Full" or any unknown value.
        int maxWidth = config.LayoutContentWidth switch
        {
            "Wide" => 1800,
            "Centered" => 1400,
            _ => 0,
        };

        if (maxWidth > 0)
        {
            // Each selector in the list gets its own Desktop prefix, because a prefix written once
            // would only apply to the first entry of a comma list.
            result.Append(Desktop).Append(" .homeSectionsContainer, ")
                .Append(Desktop).Append(" .libraryPage .pageTabContent, ")
                .Append(Desktop).Append(" .detailPageContent { max-width: ").Append(maxWidth)
                .Append("px; margin-left: auto !important; margin-right: auto !important; }\n");
        }

        // "Floating" reads the page variables --borderColor and --largeRadius. "Transparent" uses
        // !important so that it wins over the header's existing background, blur and shadow.
        result.Append(config.LayoutHeader switch
        {
            "Floating" => Header + " { top: 10px; left: 16px; right: 16px; width: auto; border: 1px solid var(--borderColor); border-radius: var(--largeRadius); box-shadow: 0 10px 30px rgba(0, 0, 0, .35); }\n",
            "Transparent" => Header + " { background: linear-gradient(180deg, rgba(0, 0, 0, .8) 0%, rgba(0, 0, 0, 0) 100%) !important; -webkit-backdrop-filter: none !important; backdrop-filter: none !important; box-shadow: none !important; border: 0 !important; }\n",
            _ => string.Empty,
        });

        return result.ToString();
    }
}
