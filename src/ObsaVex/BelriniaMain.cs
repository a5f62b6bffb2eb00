/*
 * Runs once when the class loads. It exposes jQuery as $, loads jQuery UI and lets custom HTML
 * blocks overflow vertically. It queues FbApi.GetAuthAw after a one-second wait, then shows four
 * blog boxes except on the blogs host.
 */
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace ObsaVex {
    [IgnoreNamespace]
    public class BelriniaMain {
        static BelriniaMain() {
            Script.Literal("window.$ = window.jQuery");
            jQuery.GetScript("//ajax.googleapis.com/ajax/libs/jqueryui/1/jquery-ui.min.js");
            jQuery.Select("div.wcustomhtml").CSS(new Dictionary("overflow-y", "visible"));
            new Await().Sleep(1000).AddAw(FbApi.GetAuthAw).Commit();
            Init();
        }

        public static void Init() {
            if (Window.Location.Hostname != "blogs.retro-site.example") {
                BlogBox.Show("1");
                BlogBox.Show("2");
                BlogBox.Show("3");
                BlogBox.Show("4");
            }
        }
    }
}
