/*
 * Adds site-wide CSS and, once the page is ready, adjusts the header: it shifts the body down,
 * points the logo link at Config.MelneBexUrl and fills BelriniaToolbar with buttons. Later, on
 * hosts whose name begins with the checked prefix, it switches Config.MelneBexUrl, rewrites every
 * link's host through ReWrite, then repoints the logo again. All of this runs from the static
 * constructor, so it happens when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;
using Project;

namespace DrateVan
{
    // =============================================================================
    //  Global style stuff for project
    //

    [IgnoreNamespace]
    public static class BelriniaSite 
    {
        /// <summary>
        /// The BelriniaHomeTool class is passed to the last toolbar button, pinning it near the
        /// top-left corner.
        /// </summary>
        public const string Css = @"
.BelriniaHomeTool {
    position: absolute;
    top: 4px; 
    left: 20px; 
}
";

        static BelriniaSite()
        {
            MyCss.AddStyleOnce(typeof(BelriniaSite).FullName, Css);

            // After dom loads, fine tune the header
            //
            jQuery.OnDocumentReady(delegate() {
                jQuery.FromObject(Document.Body).CSS(new Dictionary("margin-top", "31px"));
                jQuery.Select("#logo a").Attribute("href", Config.MelneBexUrl);

                BelriniaToolbar.AddButton("connect to other players", "Connect24.png", "http://games.melnebex.example/connect.html");
                BelriniaToolbar.AddButton("placemat process", "placemat65.png", "http://placemat.melnebex.example/");
                BelriniaToolbar.AddButton("glad hearts game", "HeartIcon65.png", "http://gladhearts.melnebex.example/");
                BelriniaToolbar.AddButton(BelriniaListView.WriteListBtnTitle, "addlist65.png", BelriniaListView.PopUsrList);
                BelriniaToolbar.AddButton("melnebex home", "PNLogoWithText.png", Config.MelneBexUrl, "BelriniaHomeTool");

                // Runs after a 300 deferral as a single pass over the anchors present at that
                // moment; links added afterwards keep their original hosts.
                Alnerio.Defer(delegate() {
                    if (Window.Location.Hostname.Substr(0, 4) == "love") {
                        Config.MelneBexUrl = "http://love.melnebex.example/";
                        jQuery.Select("a").Each(delegate(int i, Element domEl) {
                            jQueryObject el = jQuery.FromElement(domEl);
                            string href = el.GetAttribute("href");
                            href = ReWrite(href, "blogs.melnebex.example", "love-blogs.melnebex.example");
                            href = ReWrite(href, "future.melnebex.example", "love-future.melnebex.example");
                            href = ReWrite(href, "games.melnebex.example", "love-games.melnebex.example");
                            href = ReWrite(href, "gladhearts.melnebex.example", "love-gladhearts.melnebex.example");
                            href = ReWrite(href, "past.melnebex.example", "love-past.melnebex.example");
                            href = ReWrite(href, "placemat.melnebex.example", "love-placemat.melnebex.example");
                            href = ReWrite(href, "playshops.melnebex.example", "love-playshops.melnebex.example");
                            href = ReWrite(href, "toolbox.melnebex.example", "love-toolbox.melnebex.example");
                            href = ReWrite(href, "www.melnebex.example", "love.melnebex.example");
                            el.Attribute("href", href);
                        });
                        // The logo link was set from the old Config.MelneBexUrl; this applies the
                        // switched value.
                        jQuery.Select("#logo a").Attribute("href", Config.MelneBexUrl);
                    }
                }, 300);
            });
        }


        private static string ReWrite(string url, string from, string to)
        {
            if (!String.IsNullOrEmpty(url)) {
                RegularExpression re = new RegularExpression("^(https?:\\/\\/)(" + RegExpEscape(from) + ")(.*)$", "i");
                url = url.ReplaceRegex(re, "$1" + to + "$3");
            }
            return url;
        }

        // $& means the whole matched string
        private static string RegExpEscape(string txt)
        {
            return txt.ReplaceRegex((RegularExpression)Script.Literal("/[-[\\]{}()*+?.,\\\\^$|#\\s]/g"), @"\$&");
        }
    }
}
