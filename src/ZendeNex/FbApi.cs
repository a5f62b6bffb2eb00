using System;
using System.Collections.Generic;
using System.Serialization;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using Project;

namespace ZendeNex
{
    /// <summary>
    /// 
    /// Handles Facebook API access
    /// 
    /// Used by BrowserUser to identify site user with FB auth/signin 
    /// 
    /// Contains facebook API access methods 
    /// $ is window.jQuery
    /// </summary>
    public class FbApi
    {
        public const string GraphApiUrl = @"https://graph.facebook.com/";        

        // ===========================================
        // Store authorization (with timestamp) and last known user status recd from FB
        //   => so don't always wait for asynch response from FB FB.getLoginStatus(fn)
        // 
        const string FbSvAuthKey = "-CacheFbAuth";
        /// <summary>
        /// Starts as an empty object so reads of connected or userID work before any response
        /// arrives.
        /// </summary>
        public static FbAuthResponse AuthResponse = (FbAuthResponse) Script.Literal("{}");
        static bool _facebookIncluded;
        static int _fbBailoutTmr = 0;
        static bool _hasAuthChange;
        static bool _authReturnStarted;
        static int _authLoopTmr = 0;
        static bool _userStatusKnown;       //did authresponse event return
        public static string AuthStatus;    //that is, the PREVIOUS status when an authchange event happened 
        /// <summary>
        /// Keys are counter strings "0", "1", ...; entries are never removed, so every registered
        /// callback runs on each auth change.
        /// </summary>
        private static readonly Dictionary<string, Action> AuthChangeDelegates = new Dictionary<string, Action>();
        private static int _authChangeIdx;
        public static FbScope Scope;
        public static bool SharingApi;

        [AlternateSignature]
        public static extern void ParseXFBML();

        [AlternateSignature]
        public static extern void ForLogin(Action<FbAuthResponse> fnLoggedIn);

        // ===========================================
        // Typed interface to FB.sdk
        // Possible values: FB, null (before sdk loaded or auth'd)
        //
        // Normally not used directly, wrapped by various FbApi methods
        // 
        [PreserveName, PreserveCase]
        public static FbSdk FbSdk 
        {
            // Reads window.FB directly; it is missing until the SDK script has loaded.
            get { return (FbSdk) Type.GetField(Window.Self, "FB"); }
        }


        // ===========================================
        // The data for the "me" or group user record for every page view
        //
        static FbDataResult _fbData;
        public static FbDataResult FbData 
        {
            get { return _fbData; }
            set { _fbData = value; }
        }

        // ===========================================
        //  Don't error out when UserStatus is referenced prior to fbasync coming back
        //
        public static bool UserStatusKnown 
        { 
            get { 
                return _userStatusKnown;
            } 
        }

        // ===========================================
        //  Is the user connected to FB
        //
        public static bool IsConnected 
        { 
            get { 
                // Needs both the flag and a user id; not-connected responses replace the whole
                // object, so userID is gone then.
                return AuthResponse.connected && !string.IsNullOrEmpty(AuthResponse.userID); 
            } 
        }

        // ===========================================
        //  Storage key for the current user, or an anonymous one
        //
        public static string UserKey(string prefix) 
        {
            // UserKey("Prefs") gives "Prefs.<userID>" when connected, otherwise "Prefs:Anonymous".
            return prefix + (IsConnected ? "." + AuthResponse.userID : ":Anonymous");
        }
        
        // ===========================================
        //  Run callback only if logged in, no callback if login fails.
        //
        public static void OnConnect(Action fn)
        {
            new Await()
                .AddAw(GetAuthAw)
                .AddDx(delegate(Await aw) { if ((bool) aw.Result) fn(); })
                .Commit();
        }

        // ===========================================
        //  Get login status .. will auth/login popup if not already done so
        //
        public static void GetAuthAw(Await awp) 
        {
            // ===========================================
            // First, use the api auth response from local storage if it is still valid
            //
            bool preDone = false;
            FbAuthResponse sv = (FbAuthResponse) Storage.GetLocal(FbSvAuthKey);
            // The cache is used only while at least 60000 ms (one minute) remain before expiresAt.
            // The live status is still fetched below, to refresh the cache and fire auth-change
            // callbacks; preDone keeps awp from completing twice.
            if (sv != null && sv.expiresAt - 60000 >= Date.Now.GetTime()) {
                AuthResponse = sv;
                _userStatusKnown = true;
                preDone = true;
                awp.Done(true);
                Inform.Debug("using cached auth response");
            }

            // ===========================================
            //  a. Include FbApi javascript if not already 
            //  b. Take FAR longer than one sec for FB module to load
            //
            GetLoginStatus(delegate(FbResponse fbr) {
                // May be undefined on the first response, because the initial AuthResponse has no
                // connected field.
                bool wasConnected = AuthResponse.connected;
                _userStatusKnown = true;
                if (fbr.status == "connected") {
                    AuthResponse = fbr.authResponse;
                    AuthResponse.connected = true;
                    // expiresIn is in seconds: 3600 gives expiresAt = now + 3,600,000 ms.
                    AuthResponse.expiresAt = AuthResponse.expiresIn * 1000 + Date.Now.GetTime();
                    // "undefined" means this is the first known status, so callbacks run even
                    // though there was no previous value to compare.
                    if (AuthResponse.connected != wasConnected || Type.GetScriptType(wasConnected) == "undefined")  DoAuthChanges();
                    if (!preDone) awp.Done(true);
                }
                else {
                    // A fresh object drops any earlier token and userID.
                    AuthResponse = (FbAuthResponse)(object)new Dictionary();
                    AuthResponse.connected = false;
                    // Already expired, so the check above never reuses a not-connected status from
                    // the cache.
                    AuthResponse.expiresAt = Date.Now.GetTime() - 1;
                    if (AuthResponse.connected != wasConnected || Type.GetScriptType(wasConnected) == "undefined") DoAuthChanges();
                    if (!preDone) awp.Done(false);
                }
                // Saved in both branches, so the cache always holds the latest answer.
                Storage.SetLocal(FbSvAuthKey, AuthResponse);
            });
        }

        // ===========================================
        // All current callers should use the login interface and _userStatusKnown instead
        //
        public static void GetUserAw(Await awp, string id) 
        {
            // Fetched once per page; ReGetUserAw clears FbData to force a new fetch. A null result
            // resets UserId and Email to "".
            if (FbData == null) {
                new Await()
                    .AddAw(GetDataAw, id)
                    .AddDx(delegate(Await aw) { 
                        FbDataResult fbResult = (FbDataResult) aw.Result;
                        if (fbResult != null) {
                            FbData = fbResult; 
                            Config.UserId = fbResult.id;
                            Config.Email = fbResult.email ?? "";
                        }
                        else {
                            FbData = null; 
                            Config.UserId = Config.Email = "";
                        }
                    })
                    .Commit(awp);
            }
            else {
                awp.Done();
            }
        }

        // ===========================================
        //  Call callback the very next time the user connects (via login, logout, or resumed session) 
        //  Presumes subsequent auth changes will work correctly too.
        //
        public static void OnAuthChange(Action fn) 
        {
            // Only true if this runs before this class's static fields are set up.
            if (AuthChangeDelegates == null) {
                Inform.Error("FbApi must be compiled before classes that use FbApi.OnAuthChange");
            }
            else {
                // There is no way to unregister a callback.
                AuthChangeDelegates[(_authChangeIdx++).ToString()] = fn;
            }            
        }
        
        private static void DoAuthChanges()
        {
            // Callbacks run in registration order, because the integer-like keys enumerate in
            // ascending order.
            foreach(KeyValuePair<string, Action> p in AuthChangeDelegates) {
                p.Value();
            }
        }

        // ===========================================
        //  Reconnect to users, ignoring cache
        //
        public static void ReGetUserAw(Await awp, string id) 
        {
            FbData = null;
            GetUserAw(awp, id);
        }

        // ===========================================
        //  Picture url for group id or user id
        //
        public static string PictureUrl(string id) 
        {
            return Uri.Join(GraphApiUrl, id, "picture");
        }

        // ===========================================
        //  Go get the authorization status from FB, then call fn with it
        //
        public static void GetLoginStatus(Action<FbResponse> fn)
        {
            // While the SDK is not ready, TryLoaded schedules this same call again, so return
            // without doing anything now.
            if (!TryLoaded(delegate(){ GetLoginStatus(fn); })) {
                return; 
            }
            FbSdk.getLoginStatus(fn);
        }

        //
        // Against best practices, force FbApi to just "come to life" 
        //
        public static bool TryLoaded(Action fn)
        {
            // Starts the init and status poll; only the first call does anything.
            WaitAuthReturnLoop();
            // Ready only when window.FB exists and an auth response has been seen, or when the 30
            // s bailout has fired. On false, fn is already scheduled, so callers must return and
            // not continue.
            if (!Type.HasField(Window.Self, "FB") || !_hasAuthChange) {
                IncludeFacebookApi();
                Window.SetTimeout(fn, 59);  // tweaked to not be a multiple of 20, takes > 250 msec
                return false;
            }
            return true;
        }

        private static void WaitAuthReturnLoop()
        {
            if (_authReturnStarted) {
                return;
            }
            _authReturnStarted = true;
            // Polls every 13 ms until window.FB appears, then stops polling and runs once.
            _authLoopTmr = Window.SetInterval(delegate() {
                if (!Type.HasField(Window.Self, "FB")) {
                    return;
                }
                Window.ClearInterval(_authLoopTmr);
                // IncludeFacebookApi returns early in sharing mode and never sets fbAsyncInit, so
                // the SDK is initialised here instead.
                if (SharingApi) {
                    Script.Literal("FB.init({{appId: {0}, status: true, cookie: true, oauth:true, xfbml: true}})", Config.FbAppId);
                }
                Alnerio.Defer(() => {
                    FbSdk.getLoginStatus(delegate(FbResponse rsp) {
                        // Only a response that carries an authResponse field marks the SDK as
                        // ready.
                        if (rsp != null && Type.HasField(rsp, "authResponse")) {
                            _hasAuthChange = true;
                        }
                    }, SharingApi);
                });
            }, 13);
        }


        // ===========================================
        // Load the Fb API javascript stuff - requires the loading div to be present
        //
        public static void IncludeFacebookApi()
        {
            // The flag is set before the sharing check, so nothing is included later even if
            // SharingApi changes.
            if (!_facebookIncluded) {
                _facebookIncluded = true;
                if (SharingApi) {
                    return;
                }
                // The fb-root div and the SDK script are added only when there is no fb-root yet;
                // an existing fbAsyncInit handler is kept.
                if (jQuery.Select("div#fb-root").Length == 0) {
                    jQuery.FromElement(Document.Body).Prepend("<div id='fb-root'/>");
                    if (!Type.HasMethod(Window.Self, "fbAsyncInit")) Type.SetField(Window.Self, "fbAsyncInit", (Action)FbAsyncInit);
                    // Doubled braces escape the format placeholders. The script also skips
                    // insertion when a "facebook-jssdk" element already exists.
                    Script.Literal(@"
(function(d, s, id) {{
    var js, fjs = d.getElementsByTagName(s)[0];
    if (d.getElementById(id)) return;
    js = d.createElement(s); js.id = id;
    js.src = '//connect.facebook.net/en_US/all.js#xfbml=1&appId=' + {0};
    fjs.parentNode.insertBefore(js, fjs);
}}(document, 'script', 'facebook-jssdk'));", Config.FbAppId);
                }
            }
        }
        
        private static void FbAsyncInit()
        {
            FbSdk.Event.subscribe("auth.authResponseChange", FbAuthResponseChange);
            // If no auth.authResponseChange event arrives within 30000 ms, TryLoaded stops waiting
            // for one.
            _fbBailoutTmr = Window.SetTimeout(delegate() { 
                _hasAuthChange = true; 
            }, 30000);
        }
        
        private static void FbAuthResponseChange(FbResponse rsp)
        {
            Window.ClearTimeout(_fbBailoutTmr);
            _hasAuthChange = true;
        }
        
        public static void RegisterOnLogin(Action fn)
        {
            if (!TryLoaded(delegate() { RegisterOnLogin(fn); })) {
                return;
            }
            // The SDK passes a response argument, which fn may ignore.
            Script.Literal("FB.Event.subscribe('auth.login', {0})", fn);     // fn is function(response) { can just pass any fn
        }


        // ===========================================
        // Support functions for XFBML elements
        //  1. Call this every time you add any XFBML elements to the dom
        //  2. Usually itc'l be best to just do it once when setting up the dhtml
        //
        public static void ParseXFBML(jQueryObject el) 
        {
            if (!TryLoaded(delegate() { ParseXFBML(el); })) {
                return;
            }
            // With null the whole document is parsed; otherwise only the first element of el.
            if (el == null) {
                Script.Literal("FB.XFBML.parse()");
            }
            else {
                Script.Literal("FB.XFBML.parse({0})", el[0]);
            }
        }

        public static void Login(Action<FbResponse> fn, string scope)
        {
            if (!TryLoaded(delegate() { Login(fn, scope); })) {
                return;
            }            
            Action<FbResponse> loginFn = delegate(FbResponse rsp) {
                AuthStatus = rsp.status;
                // Copied into a new object; a null authResponse gives an empty one, so connected
                // and userID read as unset.
                AuthResponse = (FbAuthResponse) jQuery.Extend(new Dictionary(), rsp.authResponse);
                Inform.Debug("Login authResponse {0}", Rx.PrettyJson(AuthResponse));
                // fn runs only after permissions come back, so Scope is current when fn sees the
                // response.
                GetScope(delegate() {
                    fn(rsp);
                });
            };
            FbSdk.login(loginFn, new Dictionary("scope", scope));
            
        }

        public static void GetScope(Action fn)
        {
            // Cleared first, so Scope stays null when the permissions call returns no data.
            Scope = null;
            FbSdk.api("/me/permissions", delegate(FbDataResult d1) {
                if (d1 != null && d1.data != null) 
                    Scope = (FbScope) d1.data[0];
                Inform.Debug("Login scope {0}", Rx.PrettyJson(Scope));
                if (fn != null) fn();
            });
        }

        public static void ForLogin(Action<FbAuthResponse> fnLoggedIn, Action fnNotLoggedIn)
        {
            if (!TryLoaded(delegate() { ForLogin(fnLoggedIn, fnNotLoggedIn); })) {
                return;
            }            
            // Waits 1000 ms before reading the SDK's current auth; null means not logged in.
            // Either callback may be null.
            Window.SetTimeout(delegate() {
                FbAuthResponse rsp = FbSdk.getAuthResponse();
                if (rsp == null) {
                    if (fnNotLoggedIn != null) fnNotLoggedIn();
                }
                else {
                    if (fnLoggedIn != null) fnLoggedIn(rsp);
                }
            }, 1000);
        }

        // ===========================================
        //  Gets a data record from facebook, with the access token when there is one.
        // Uses Graph access: /[fbid] - https://graph.facebook.com/id 
        public static void GetDataAw(Await awp, string id) 
        {
            jQueryAjaxOptions ao = new jQueryAjaxOptions();
            ao.Url = Uri.Join(GraphApiUrl, id);
            // The token goes in the query string only when one is known; otherwise the request is
            // anonymous.
            if (AuthResponse.accessToken != null) {
                ao.Url += "?access_token=" + AuthResponse.accessToken;
            }
            ao.Type = "GET";
            // JSONP, so the Graph API is called from the page without an XHR to another origin.
            ao.DataType = "jsonp";
            ao.Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request) {

                FbDataResult fbData = (FbDataResult) data;
                // Three outcomes: a record completes awp, a Graph error throws RecordNotExists and
                // leaves the error body in Result, and no data is sent to the error path.
                if (fbData != null && fbData.error == null) {
                    awp.Result = fbData;
                    awp.Done();
                }
                else if (fbData != null && fbData.error != null) {
                    awp.Result = fbData;
                    awp.ThrowEx(new Exception(LocalExceptions.RecordNotExists));
                }
                else {
                    // The error handler gets a null exception here.
                    ao.Error(request, textStatus, null);
                }
            };
            ao.Error = delegate(jQueryXmlHttpRequest request, string textStatus, System.Exception error) {
                awp.ThrowAjax(
                    LocalExceptions.AjaxLoadError,
                    string.Format("fbid {0}", id),
                    request,
                    textStatus,
                    "FbApi.GetDataAw"
                );
            };
            jQuery.Ajax(ao); 
        }

    }
}
