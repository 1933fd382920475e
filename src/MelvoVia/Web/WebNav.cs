/*
 * Builds the shared navigation bar HTML for a set of local web pages, each served on its own
 * loopback port. Html renders Links in array order and relies on the Style rules for its look, and
 * Find looks up a link by id.
 */
using System.Text;

namespace MelvoVia.Web;

// Shared top navigation bar for the local web pages of the mod family.
public static class WebNav
{
    /// <summary>
    /// CSS for the bar. The a.here rule styles the link that Html marks as the current page.
    /// </summary>
    public const string Style = "nav.top{position:sticky;top:0;z-index:20;font-family:Segoe UI,Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}\nnav.top .brand{color:#7f8fa0;font-size:11px;text-transform:uppercase;letter-spacing:.6px;margin-right:8px}\nnav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px}\nnav.top a:hover{background:#1a2530}\nnav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}\n";

    public static readonly Link[] Links =
    {
        new Link("monsters", "Monsters", 8777),
        new Link("searoute", "SeaRoute", 8778),
        new Link("longboat", "Harpoon Longboat", 8779),
        new Link("tradewind", "TradeWind", 8780),
        new Link("safeharbor", "Safe Harbor", 8781),
        new Link("hub", "ELVOTIA Hub", 8782),
        new Link("vault", "Viking Vault", 8783),
        new Link("qolvault", "QoL Vault Buttons", 8784),
        new Link("qolinventory", "QoL Inventory Buttons", 8785),
        new Link("cacophony", "Cacophony", 8787),
        new Link("ominous", "Ominous", 8788),
        new Link("pebble", "Pebble", 8789),
        new Link("trolls", "Trolls", 8790)
    };

    /// <summary>
    /// Gives class 'here' to every link whose Id equals currentId. Other links get an empty class
    /// attribute, and an unknown or null id leaves no link highlighted.
    /// </summary>
    public static string Html(string currentId)
    {
        var sb = new StringBuilder();
        sb.Append("<nav class='top'><span class='brand'>MelvoVia</span>");
        foreach (var link in Links)
        {
            sb.Append("<a class='");
            if (link.Id == currentId) sb.Append("here");
            sb.Append("' href='").Append(link.Url).Append("'>").Append(link.Label).Append("</a>");
        }
        sb.Append("</nav>");
        return sb.ToString();
    }

    /// <summary>
    /// A linear search that returns the first link with that id, or null if none matches.
    /// </summary>
    public static Link Find(string id)
    {
        foreach (var link in Links)
            if (link.Id == id) return link;
        return null;
    }

    public sealed class Link
    {
        public readonly string Id;
        public readonly string Label;
        public readonly int Port;

        public Link(string id, string label, int port)
        {
            Id = id;
            Label = label;
            Port = port;
        }

        public string Url => "http://127.0.0.1:" + Port.ToString() + "/";
    }
}
