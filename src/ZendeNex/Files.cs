/*
 * Saves and loads named files under the server path db/hearts through two PHP endpoints. Each call
 * first runs BrowserUser.GetSessionKeyAw so BrowserUser.Password holds the session key, then posts
 * that key along with the file name. Every success and error handler completes the await, so
 * callers tell a failure apart only by the value passed to Done.
 */
namespace ZendeNex {
    using System;
    using System.Collections.Generic;
    using System.Html;
    using jQueryApi;
    using System.Serialization;

    public static class Files {
        public static string GetUrl = Uri.Join(Project.Config.AppPath, "file.get.php");
        public static string StoreUrl = Uri.Join(Project.Config.AppPath, "file.put.php");

        /// <summary>
        /// Wraps a dictionary as one "Data" field holding its JSON text, e.g. a:1 becomes Data
        /// holding the string {"a":1}.
        /// </summary>
        public static Dictionary Data(Dictionary data) {
            return new Dictionary("Data", Json.Stringify(data));
        }

        /// <summary>
        /// Serializes v with Rx.FnStringify and asks the server to create the file and its path
        /// when missing; success completes with no value and an error completes with false.
        /// </summary>
        public static void StoreDataAw(Await awp, string n, object v) {
            new Await().
              AddAw(BrowserUser.GetSessionKeyAw).
              AddDl(
                delegate(Await aw) {
                    jQuery.Ajax(
                      new jQueryAjaxOptions {
                          Url = Files.StoreUrl,
                          DataType = "json",
                          Type = "POST",
                          Data = new Dictionary(
                            "password",
                            BrowserUser.Password,
                            "path",
                            "db/hearts",
                            "file",
                            n,
                            "content",
                            Rx.FnStringify(v),
                            "createFile",
                            true,
                            "createPath",
                            true
                          ),
                          Success = delegate(object a, string b, jQueryXmlHttpRequest d) {
                              aw.Done();
                          },
                          Error = delegate {
                              aw.Done(false);
                          },
                      }
                    );
                }
              ).Commit(awp);
        }


        /// <summary>
        /// On success the reply's "content" string is parsed as JSON and passed on; a null reply, a
        /// parse exception or a request error completes with no value instead.
        /// </summary>
        public static void GetDataAw(Await awp, string n) {
            new Await().
              AddAw(BrowserUser.GetSessionKeyAw).
              AddDl(
                delegate(Await aw) {
                    jQuery.Ajax(
                      new jQueryAjaxOptions {
                          Url = GetUrl,
                          Type = "POST",
                          DataType = "json",
                          Data = new Dictionary(
                            "password",
                            BrowserUser.Password,
                            "path",
                            "db/hearts",
                            "file",
                            n
                          ),
                          Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request) {
                              try {
                                  if (data != null) {
                                      Dictionary response = (Dictionary)data;
                                      aw.Done(Json.Parse((string)response["content"]));
                                      return;
                                  }
                              }
                              catch (Exception err) {
                              }
                              aw.Done();
                          },
                          Error = delegate {
                              aw.Done();
                          }
                      }
                    );
                }
              ).Commit(awp);
        }
    }
}
