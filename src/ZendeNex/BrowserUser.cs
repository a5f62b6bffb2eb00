/*
 * Keeps the browser user's identity, server session and admin state in static fields. On first use
 * the static constructor requests a session, loads or creates the persistent BuData record and
 * fetches geo info. It also makes a shift-click on the page open the admin login.
 * WaitSessionLockAw waits for a known FbApi user status and a session key, then sets MasterKey,
 * and Store, Retrieve and Remove build their keys through UserKey, so they belong after that wait.
 */
namespace ZendeNex {
    using System;
    using System.Collections.Generic;
    using System.Html;
    using System.Serialization;
    using jQueryApi;
    using System.Runtime.CompilerServices;

    /// <remarks>
    /// <dependency>Project.Pop</dependency>
    /// </remarks>
    public static class BrowserUser {
        private const string BuKey = "BrowserUser";
        private const string AdminPasswordKey = "AdminPassword";
        private const string CacheSessionKey = "-CacheSession";
        private static readonly string GetSessionUrl = Uri.Join(Project.Config.AppPath, "file.session.php");

        /// <summary>
        /// Kept in session storage; assigning null deletes the entry instead of storing a null
        /// value.
        /// </summary>
        public static string AdminPassword {
            get {
                return (string)Storage.GetSession(AdminPasswordKey);
            }

            set {
                if (value == null) {
                    Storage.RemoveSession(AdminPasswordKey);
                }
                else {
                    Storage.SetSession(AdminPasswordKey, value);
                }
            }
        }

        /// <summary>
        /// Appends MasterKey to an optional dotted prefix: prefix "cart" with MasterKey "abc" gives
        /// "cart.abc", while a null or empty prefix gives just "abc".
        /// </summary>
        public static string UserKey(string prefix) {
            if (string.IsNullOrEmpty(MasterKey)) {
                Script.Literal("debugger");
            }

            return (string.IsNullOrEmpty(prefix) ? "" : prefix + ".") + MasterKey;
        }

        public static void Store(string k, object v) {
            Storage.SetLocal(UserKey(k), v);
        }

        public static object Retrieve(string k) {
            return Storage.GetLocal(UserKey(k));
        }

        public static void Remove(string k) {
            Storage.RemoveLocal(UserKey(k));
        }

        static BrowserUser() {

            GetSessionKeyAw(Await.AsyncAw);

            Data = (BuData)Storage.GetLocal(BuKey);

            // A missing record is replaced by a new one with a fresh id, its creation time in
            // milliseconds and an empty ownsIds map; it reaches local storage only when Save runs.
            if (Data == null) {
                Data = new BuData();
                Data.id = Alnerio.NewId;
                Data.dateCreated = Date.Now.GetTime();
                Data.ownsIds = new Dictionary<string, int>();
            }
            else {
                // Save bandwidth.
                Data.geoInfo = null;
            }

            // geoInfo is null here on both paths, so this always requests fresh geo data.
            GetGeoInfoAw(Await.AsyncAw);

            jQuery.FromElement(Document.Body).Click(
              delegate(jQueryEvent e) {
                  if (e.ShiftKey) {
                      LoginAw(Await.AsyncAw);
                  }
              }
            );
        }

        public static readonly BuData Data;
        public static SessionData Session = new SessionData();

        public static string Password = "";
        /// <summary>
        /// Completes at once when MasterKey is already set; otherwise polls until the user status
        /// is known and a session key has arrived, then runs CreateMasterkey before completing awp.
        /// </summary>
        public static void WaitSessionLockAw(Await awp) {
            if (MasterKey != null) {
                awp.Done();
            }
            else {
                new Await().
                  WaitDx(
                    delegate {
                        return FbApi.UserStatusKnown && Session.key != null;
                    }
                  ).
                  AddFn(CreateMasterkey).
                  Commit(awp);
            }
        }

        /// <summary>
        /// Master key is used as the prefix for all keys in
        /// local storage, and is either equal to the facebook
        /// user id, or the session key.
        /// </summary>
        public static string MasterKey;
        /// <summary>
        /// Script.Value takes the first argument that has a value, so the user id wins and the
        /// session key is the fallback.
        /// </summary>
        public static void CreateMasterkey() {
            MasterKey = Script.Value(FbApi.AuthResponse.userID, Session.key);
        }

        public static void Save() {
            Data.dateSaved = Date.Now.GetTime();
            Storage.SetLocal(BuKey, Data);
        }

        /// <summary>
        /// An existing admin goes straight to AdminPop. Otherwise an OK/Cancel popup asks for a
        /// password; OK reads the trimmed input, runs AdminLoginAw and shows AdminPop only if the
        /// new session reports admin.
        /// </summary>
        public static void LoginAw(Await awp) {

            if (Session.admin) {
                AdminPop();
                return;
            }

            new Await().
              AddAw(Pop.OkCancelAw, delegate(PopOptions po) {
                  po.Msg =
                    "password <input id='BrowserUserPw' type='password'>";

                  if (Session.admin) po.Msg =
                      "<h3 style='text-align:center'>you are currently admin</h3>"
                    + po.Msg;

                  po.OkFn =
                    delegate(jQueryEvent ev) {
                        string password = jQuery.Select("#BrowserUserPw").GetValue().Trim();
                        new Await().
                          AddAw(AdminLoginAw, password).
                          AddDx(
                            delegate(Await aw) {
                                if (Session.admin) {
                                    AdminPop();
                                }
                            }
                          ).Commit();
                    };

                  po.FocusTo = "#BrowserUserPw";
              }
            ).Commit(awp);
        }

        /// <summary>
        /// Only clears the stored password and the local admin flag; no request reaches the server.
        /// </summary>
        public static void Logout(jQueryEvent e) {
            AdminPassword = null;
            Session.admin = false;
        }

        /// <summary>
        /// Reuses the cached geo record when it carries an ip; otherwise fetches it and stores it
        /// in Data, which is persisted only by a later Save.
        /// </summary>
        public static void GetGeoInfoAw(Await awp) {
            if (Data.geoInfo != null && Data.geoInfo.ip != null) {
                awp.Done(Data.geoInfo);
            }
            else {
                jQuery.GetJson(
                  "http://freegeoip.net/json/",
                  delegate(object data) {
                      Data.geoInfo = (GeoInfo)data;
                      awp.Done(data);
                  }
                );
            }
        }

        /// <summary>
        /// A session cached under CacheSessionKey is adopted and completes awp at once, and the
        /// post below still refreshes Session without completing again. With no cache but a known
        /// Session.key, awp completes with the key string and no request is made. Otherwise awp
        /// completes with the server's reply.
        /// </summary>
        public static void GetSessionKeyAw(Await awp) {
            bool preDone = false;

            SessionData cached = (SessionData)Storage.GetLocal(CacheSessionKey);

            if (cached != null) {
                Session = cached;
                preDone = true;
                awp.Done(cached);
            }
            else {
                if (Session.key != null) {
                    awp.Done(Session.key);
                    return;
                }
            }

            jQuery.Post(
              GetSessionUrl,
              new Dictionary(
                "adminPassword",
                AdminPassword
              ),
              delegate(object data) {
                  Session = (SessionData)data;
                  Password = Session.key;
                  if (!Session.admin) AdminPassword = null;
                  if (!preDone) awp.Done(data);
              },
              "json"
            );
        }

        public static void AdminLoginAw(Await awp, string password) {
            AdminPassword = password;
            // Clearing Session removes the known key, so GetSessionKeyAw posts the new password
            // instead of returning early, unless a cached session is found first.
            Session = new SessionData();
            new Await().AddAw(GetSessionKeyAw).Commit(awp);
        }

        public static void AdminPop() {
            if ((bool)Script.Literal("Project.AdminPop")) Script.Literal("new Project.AdminPop()");
            else Pop.Ok("<h3 style='text-align: center'>you are now admin!</h3>");
        }
    }

    public sealed class SessionData {
        public string REMOTE_ADDR;
        public bool admin;
        public string key;
        public bool result;
    }

    public sealed class BuData {
        public int dateCreated;

        public int dateSaved;

        public GeoInfo geoInfo;

        public string id;


        public Dictionary<string, int> ownsIds;
    }

    public sealed class GeoInfo {
        public string areacode;
        public string city;
        public string country_code;
        public string country_name;
        public string ip;
        public double latitude;
        public double longitude;

        public string metro_code;

        public string region_code;
        public string region_name;
        public string zipcode;
    }
}
