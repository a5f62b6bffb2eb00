/*
 * Builds a fixed toolbar strip at the top of the page and lets callers add, replace or remove
 * buttons by title. The static constructor injects the CSS and defers AddToolbar. AddToolbar
 * prepends the wrapper to the body, places the bar inside it, then hides the bar and shows it
 * again later. AddButton takes either an image source with a link or click handler, or a
 * ready-made element with class names, and waits until the wrapper exists before placing it. A
 * second AddButton with the same title swaps the box's content instead of adding another box.
 */
using System;
using System.Collections.Generic;
using jQueryApi;
using ZendeNex;
using System.Html;

namespace DrateVan
{
    [IgnoreNamespace]
    public static class BelriniaToolbar
    {
        const string Css = 
@"
#BelriniaToolWrapper {
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 31px;
    border: none;
    margin: 0;
    padding: 0;
    z-index: 200;
}
#BelriniaToolBack {
    width: 100%;
    height: 24px;
    margin: 0;
    padding: 3px 0;
    border-bottom: 1px solid rgba(0,0,0,.05);
    background: #F4F4F4;
    text-align: right;
    cursor: default;
}
#BelriniaToolbar {
    height: 24px;
    margin: 0;
    padding: 0 30px 0 0;
    cursor: default;
}
.BelriniaToolBtnBox {
    display: inline-block;
    height: 24px;
    padding: 0;
    margin: 0 4px;
    line-height: 24px;
    vertical-align: top;
}
.BelriniaToolFace {
    height: 24px;
    padding: 0;
    margin: 0;
}
.BelriniaToolFace img.BelriniaToolBtn {
    height: 24px;
}
.BelriniaToolFace a {
    display: inline-block;
    vertical-align: top;
    padding: 0;
    margin: 0;
    height: 100%;
    border-radius: 4px;
}
.BelriniaToolFace a:hover {
    background: #E5E5E5;
}
";

        /// <summary>
        /// Set by AddToolbar; AddButton appends new button boxes here.
        /// </summary>
        public static jQueryObject Bar;
        public static jQueryObject Wrapper;

        /// <summary>
        /// Script-only call shapes, all handled by the four-argument AddButton: an id with a
        /// finished element and optional classes, or a title and an image with a click handler or a
        /// link.
        /// </summary>
        [AlternateSignature]
        public static extern void AddButton(string id, jQueryObject btn);
        [AlternateSignature]
        public static extern void AddButton(string id, jQueryObject btn, string classNames);
        [AlternateSignature]
        public static extern void AddButton(string title, string src, jQueryEventHandler fn);
        [AlternateSignature]
        public static extern void AddButton(string title, string src, string url);


        static BelriniaToolbar()
        {
            MyCss.AddStyleOnce(typeof(BelriniaToolbar).FullName, Css);
            Alnerio.Defer(() =>
            {
                AddToolbar();
            });

        }

        private static void AddToolbar()
        {
            Wrapper = jQuery.FromHtml("<div id='BelriniaToolWrapper'><div id='BelriniaToolBack'></div></div>")
            .PrependTo("body");

            Bar = jQuery.FromHtml("<div id='BelriniaToolbar'/>")
            .AppendTo("#BelriniaToolBack");

            Alnerio.Defer(() =>
            {
                Bar.Hide();
            }); 

            // This second deferred call, with a delay of 500, shows the bar again after the
            // immediate hide above.
            Alnerio.Defer(() =>
            {
                Bar.Show();
            }, 500);
        }


        /// <summary>
        /// Maps each title or id to the box element holding its button; used for replacing and
        /// removing.
        /// </summary>
        private static readonly Dictionary<string, jQueryObject> _buttons = new Dictionary<string, jQueryObject>();

        public static void AddButton(string title, string src, string url, string classNames)
        {
            jQueryObject btn;
            string cns = null;

            // Both are strings, so the image becomes a plain link to url. A src without "/" counts
            // as a file name under ImgPath2, so "home.png" is joined to that path, while
            // "/img/home.png" is used as given.
            if (Type.GetScriptType(src) == "string" && Type.GetScriptType(url) == "string")
            {
                cns = classNames;
                src = (src.IndexOf("/") < 0) ? Uri.Join(Project.Config.ImgPath2, src) : src;
                btn = jQuery.FromHtml
               (
               "<div>" +
                    "<a href='" + url + "' title='" + title + "'>" +
                        "<img class='BelriniaToolBtn' src='" + src + "'>" +
                    "</a>" +
               "</div>"
               );
            }
            else if (Type.GetScriptType(src) == "string")
            {
                // Only src is a string, so url is the click handler from the handler overload and
                // is cast to one.
                cns = classNames;
                src = (src.IndexOf("/") < 0) ? Uri.Join(Project.Config.ImgPath2, src) : src;
                btn = jQuery.FromHtml
                   (
                   "<div>" +
                        "<a href='javascript:;' title='" + title + "'>" +
                            "<img class='BelriniaToolBtn' src='"+src+"'>" +
                        "</a>" +
                   "</div>"
                   );
                btn.Find("a").Click((jQueryEventHandler)(object)url);
            }
            else
            {
                // Otherwise the call used an element overload: the raw src argument is the element
                // and url holds the class names.
                btn = (jQueryObject)Script.Literal("src");
                cns = (string)Script.Literal("url");
            }

            // AddToolbar runs deferred, so the bar may not exist yet when a button is added.
            new Await().WaitDx(() => jQuery.Select("#BelriniaToolWrapper").Length > 0)
            .AddDx((a) =>
            {
                if (_buttons[title] != null)
                {
                    _buttons[title].Empty().Append(btn.AddClass("BelriniaToolFace"));
                    if (cns != null) _buttons[title].AddClass(cns);
                }
                else
                {
                    jQueryObject box = jQuery
                    .FromHtml("<div class='BelriniaToolBtnBox'/>").AppendTo(Bar);
                    if (cns != null) box.AddClass(cns);
                    btn.AddClass("BelriniaToolFace").AppendTo(box);
                    _buttons[title] = box;
                }
            })
            .Commit();
        }

        public static void RemoveButton(string id)
        {
            // Removing an id that is not in the dictionary does nothing.
            jQueryObject btn = _buttons[id];
            if (btn != null)
            {
                btn.Remove();
                _buttons.Remove(id);
            }
        }



    }
}
