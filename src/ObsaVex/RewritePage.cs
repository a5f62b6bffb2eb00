/*
 * Serializes the current page after fixing its Open Graph meta tags and embedding page metadata,
 * then posts it to a server script for storage. GetDocHtml edits the live head, replaces a hidden
 * input that carries PgData as JSON, and reads the page markup with injected styles temporarily
 * removed; Doctype rebuilds the doctype prefix. StoreDocAw shows a warning and completes with
 * false on non-WebKit browsers. Otherwise it sends the filename, the JSON page data and the base64
 * page content, completing with true on success and false on an Ajax error.
 */
using jQueryApi;
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using ZendeNex;

namespace ObsaVex {
  public static class RewritePage
  {
    public const string OgTitle = "The Game Hub";
    public const string OgDescription = "Play Open Your World - games and interaction to help you access the full potential of your world through play";
    public const string OgImage = "http://www.gamehub.example/files/belrinia/img/HubLogo300.png";
    public const string OgUrl = "http://www.gamehub.example/";
    const string PgDataId = "BelriniaPageData";

    public static PageData PgData = new PageData();

    static RewritePage() {
      // Runs once before the class is first used.
      Script.Literal("window.$ = window.jQuery");
    }

    /**
     * hot fix Drupal changing og:site_name
     */
    public static string GetDocHtml()
    {
      jQuery.Select("head meta[property='og:site_name']").First()
        .Attribute("content", OgTitle);
      jQuery.Select("head meta[property='og:title']").First()
        .Attribute("content", OgTitle);
      jQuery.Select("head meta[property='og:description']").First()
        .Attribute("content", OgDescription);
      jQuery.Select("head meta[property='og:url']").First()
        .Attribute("content", OgUrl);
      // Every og:image tag after the first is removed, so the next line replaces at most one tag.
      jQuery.Select("head meta[property='og:image']").Slice(1).Remove();
      jQuery.Select("head meta[property='og:image']").ReplaceWith(String.Format("<meta property='og:image' content='{0}'/>", OgImage));
      
      // The saved page already holds the previous input, so it is removed first to keep a single
      // copy.
      jQuery.Select("#" + PgDataId).Remove();

      PgData.lastUpdate = new Date().GetTime();
      jQuery.FromHtml("<input id='" + PgDataId + "' type='hidden'/>")
        .AppendTo(jQuery.FromObject(Document.Body))
        .Value(Rx.PrettyJson(PgData));

      // RemoveStyles and RestoreStyles must stay paired around the read, or runtime styles would
      // be saved or lost.
      MyCss.RemoveStyles();
      var doc = Doctype() + "\r\n" + jQuery.Select("html").GetHtml();
      MyCss.RestoreStyles();
      return doc;
    }

    public static string Doctype()
    {
      var dt = (DocTypeNode)(object)Document.Doctype;
      // With name "html" and empty ids this gives <!DOCTYPE html>; with only systemId "s" it gives
      // <!DOCTYPE html SYSTEM "s">; with both it gives PUBLIC "p" "s".
      return "<!DOCTYPE " + dt.name
        + (!String.IsNullOrEmpty(dt.publicId) ? " PUBLIC \"" + dt.publicId + '"' : "")
        + (String.IsNullOrEmpty(dt.publicId) && !String.IsNullOrEmpty(dt.systemId) ? " SYSTEM" : "")
        + (!String.IsNullOrEmpty(dt.systemId) ? " \"" + dt.systemId + '"' : "")
        + '>';
    }

    public static void StoreDoc()
    {
      StoreDocAw(Await.AsyncAw);
    }

    public static void StoreDocAw(Await awp)
    {
      if (!jQuery.Browser.WebKit) {
        new Await()
          .AddAw(Pop.OkAw, "WARNING<br><br>please use google chrome for publishing")
          .AddDl(aw => aw.Done(false))
          .Commit(awp);
        return;
      }

      // Falls back to index.html when Uri.End yields null.
      var name = Uri.End(Window.Location.Pathname) ?? "index.html";
      // The page is captured before the request is queued.
      var content = GetDocHtml();
      new Await().AddDl(aw => {
        
        jQuery.Ajax(new jQueryAjaxOptions() {
          Url = Uri.Join(Project.Config.AppPath, "file.updatepage.php"),
          DataType = "json", Type = "POST",
          Data = Files.Data(new Dictionary(
            "filename", name,
            "password", "PASSWORD_PLACEHOLDER",
            "pgData", Json.Stringify(PgData),
            "content64", Encoder.Encode64(content))), 
          Success = (a, b, response) => aw.Done(true),
          Error = (response, msg, ex) => aw.Done(false)
        });

      }).Commit(awp);
    }
  }

  public sealed class PageData
  {
    public int blogHash;
    public int lastUpdate;
  }
}
