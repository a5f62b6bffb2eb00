/*
 * Holds site-wide settings as static fields, filled by the static constructor from fixed paths and
 * the current window location. It also aliases $ to jQuery and, after a deferral, turns on
 * FbApi.SharingApi for one specific host, which makes FbApi skip injecting the SDK script and call
 * FB.init itself. The admin password lives in session storage.
 */
using System.Serialization;
using System.Html;
using System.Runtime.CompilerServices;
using ZendeNex;

namespace Project
{
    // ===========================================
    //  Project level Config settings and methods
    // 
    [IgnoreNamespace]
    public static class Config 
    {
        public const string LogoAreaSelector = "#logo";
        public const string PlacematClipboardKey = "NewPlacematList";

        const string AdminPasswordKey = "AdminPassword";

        /// <summary>
        /// Overwritten by BelriniaSite on hosts with the matching prefix.
        /// </summary>
        public static string MelneBexUrl;
        public static string HostUrl;
        public static string PageUrl;
        public static string ImgPath;
        public static string ImgPath2;
        public static string AppPath;
        /// <summary>
        /// UserId and Email are set by FbApi.GetUserAw from the Graph record, or to empty strings
        /// when none came back.
        /// </summary>
        public static string UserId;
        public static string Email;
        public static string ApplicationScope;
        public static string FbAppId;
        public static bool AllLoaded;

        static Config()
        {
            MelneBexUrl = "http://www.melnebex.example";
            HostUrl = Window.Location.Protocol + "//" + Window.Location.HostnameAndPort;
            // Protocol already ends in a colon, so only "//" is added; PageUrl drops the query and
            // fragment.
            PageUrl = HostUrl + Window.Location.Pathname;
            ImgPath = @"/files/belrinia/img";
            ImgPath2 = @"/files/belrinia/img2";
            AppPath = @"/files/belrinia/App";
            ApplicationScope = "publish_stream, user_groups, email";
            FbAppId = "YOUR_FACEBOOK_APP_ID";

            Script.Literal("window.$ = window.jQuery");

            Alnerio.Defer(delegate() {
                if (Window.Location.Hostname == "blogs.melnebex.example") {
                    FbApi.SharingApi = true;
                }
            });
        }

        public static string AdminPassword {
            get { return (string)Storage.GetSession(AdminPasswordKey); }
            set { 
                if (value == null) {
                    Storage.RemoveSession(AdminPasswordKey);
                } else {
                    Storage.SetSession(AdminPasswordKey, value);
                }
            }
        }

        // ===========================================
        //  Support from admin popup
        //
        public static void AdminPop() { new AdminPop(); }
    }
}
