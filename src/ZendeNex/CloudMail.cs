/*
 * Sends mail by posting the mail dictionary as JSON in a "Data" form field to sendmail.php under
 * the app path, or to a given url. Success completes the Await; failure logs and throws a
 * localized exception into it. The abstract classes describe the mail and part data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;

namespace ZendeNex {
 public abstract class SendMailData
 {
  public string content;
  public string from;
  public string subject;
  public string to;
  public List<SendMailPart> parts;
  public string recipients;
  public bool sendToMeAlso;
  public string sendfile;
  public string textonly;
  public bool toAll;
 }

 public abstract class SendMailPart
 {
  public string fileName;
  public string cid;
  public string base64;
  public string url;
  public string type;
 }

 [IgnoreNamespace]
 public static class CloudMail
 {
  private static string SendUrl { get { return Uri.Join(Project.Config.AppPath, "sendmail.php"); } }

  /// <summary>
  /// Lets callers omit url; a null url falls back to SendUrl.
  /// </summary>
  [AlternateSignature]
  public static extern void SendMailAw(Await awp, Dictionary mail);

  public static void SendMailAw(Await awp, Dictionary mail, string url)
  {
   jQuery.Ajax(new jQueryAjaxOptions {
    Url = url ?? SendUrl,
    Data = new Dictionary { { "Data", Json.Stringify(mail) } },
    DataType = "json",
    Type = "POST",
    Success = delegate(object a, string b, jQueryXmlHttpRequest d) { awp.Done(); },
    Error = delegate(jQueryXmlHttpRequest request, string textStatus, Exception error) {
     Inform.Error("Error sending mail {0} {1}", textStatus, error);
     awp.ThrowEx(new Exception(LocalExceptions.SendMailError));
    },
   });
  }

  /// <summary>
  /// Abstract classes cannot be constructed, so a plain empty script object is cast to SendMailPart
  /// and filled by the caller.
  /// </summary>
  public static SendMailPart NewSendMailPart { get { return (SendMailPart)Script.Literal("{}"); } }
 }

}
