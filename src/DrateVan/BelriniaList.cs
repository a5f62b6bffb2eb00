/*
 * Converts list items between DOM elements and a dictionary of BelriniaListItem records keyed by
 * position, and rebuilds list markup from such a dictionary.
 */
using System.Collections.Generic;
using System.Html;
using ZendeNex;
using jQueryApi;


namespace DrateVan
{
    public sealed class BelriniaListItem
    {
        public double Level = 0;
        public string Html = "";
        public string ListType = "ol";
    }

    [IgnoreNamespace]
    public class BelriniaList
    {
        public string ListId;
        public Dictionary<string, BelriniaListItem> Data = new Dictionary<string,BelriniaListItem>();

        static BelriniaList()
        {
            // Defaults "@HaltListTicks" to false, so the periodic save in BelriniaListControl runs
            // unless the flag is turned on.
            Storage.DefaultLocal("@HaltListTicks", false);
        }

        public static Dictionary<string, BelriniaListItem> ListFromDom(jQueryObject items)
        {
            Dictionary<string, BelriniaListItem> list = new Dictionary<string, BelriniaListItem>();
            if (items == null || items.Length == 0) return list;
            // Every item takes its list type from the parent of the first item, for example "ol"
            // or "ul".
            string tag = items.First().Parent()[0].TagName.ToLowerCase();

            items.Each((i, itmEl) =>
            {
                jQueryObject jqItm = jQuery.FromElement(itmEl);
                BelriniaListItem item = new BelriniaListItem();

                item.Html = jqItm.GetHtml();
                item.ListType = tag;
                item.Level = BelriniaStar.GetLevel(jqItm);
                // Keys are the item indexes as strings, "0", "1" and so on, in DOM order.
                list[i.ToString()] = item;
            });

            return list;
        }


        public static string ConvertToHtml(Dictionary<string, BelriniaListItem> list)
        {
            string listType = "ol";
            string html = "<ol>";

            // Only the first entry is read: its ListType sets both the opening and the closing
            // tag, and an empty type falls back to "ol".
            foreach (var pair in list)
            {
                listType = pair.Value.ListType;
                if (!string.IsNullOrEmpty(listType)) html = "<" + listType + ">";
                else listType = "ol";
                break;
            }
            if (list.Count > 0)
            {
                foreach (var pair in list)
                    html += "<li>" + (pair.Value.Html ?? "") + "</li>";
            }
            else
            {
                // An empty dictionary yields "<ol><li></li></ol>", a list with one blank item.
                html += "<li></li>";
            }
            html += "</" + listType + ">";

            return string.IsNullOrEmpty(html) ? "<ol><li></li></ol>" : html;
        }

    }
}
