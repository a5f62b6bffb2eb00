/*
 * Replaces the site footer's paragraphs with a bullet-separated row of links built from
 * sitemap.xml. The static constructor adds the centring style once and then requests the sitemap.
 * When the response arrives, the callback clears the footer paragraphs and appends one centred div
 * holding every link.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace DrateVan {
    [IgnoreNamespace]
    public static class BelriniaFooter {
        const string Css = @"
#AllFooter {
    text-align: center;
}
";
        static AjaxCallback<Object> ShowSitemapLinks = delegate(object data) {
            jQuery.Select("div.wsite-footer .paragraph").Remove();
            jQueryObject dom = jQuery.FromObject(data);
            string postStr = "";
            foreach (Element element in dom.Find("loc")) {
                string url = jQuery.FromElement(element).GetText().Replace("play.retro-site.example", "www.retro-site.example");
                string name = Uri.End(url);
                // Keeps only the text before the first dot, so "about.html" becomes "about".
                name = name.Split(".")[0];
                if (name == "index") name = "home";
                if (name != "index") {
                    // The separator goes before every link except the first, so the row never
                    // starts with a bullet.
                    if (!string.IsNullOrEmpty(postStr)) postStr += " &#8226; ";
                    postStr += string.Format("<a href='{0}'>{1}</a>", url, name);
                }
            }
            jQuery.FromHtml("<div id='AllFooter'/>").AppendTo("div.wsite-footer").Append(postStr);
        };

        static BelriniaFooter() {
            MyCss.AddStyleOnce(typeof(BelriniaFooter).FullName, Css);
            jQuery.Get("sitemap.xml", ShowSitemapLinks);
        }
    }
}
