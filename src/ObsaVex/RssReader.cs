/*
 * Fetches a named blog feed through a server script and parses the RSS XML. The first channel item
 * is extracted into a BlogData, while a running hash and a count of feeds read are kept.
 * GetBlogRssAw completes its Await with that BlogData, or with no value after logging an error
 * when the response is null or the request fails. GetBlogHashesAw resets both counters and queues
 * one fetch per name, so the totals cover only that batch.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace ObsaVex
{
  public sealed class BlogData
  {
    public string content;
    public string channelLink;
    public string description;
    public string link;
    public string name;
    public string pubDate;
    public string title;
    public string img;
  }

  // http://www.rssboard.org/rss-specification
  public static class RssReader
  {
    public static int ReadCount = 0;
    public static int HashTotal = 0;

    [PreserveName, PreserveCase]
    public static void GetBlogRssAw(Await awp, string name)
    {
      var url = "files/belrinia/App/file.getblog.php?name=" + name;
      jQuery.GetJson(url, delegate(object data) {
        if (data == null) {
          Inform.Error("Failed reading blog at {0}", url);
          awp.Done();
        }
        else {
          var content = (string)((Dictionary)data)["content"];
          // The previous total is appended before hashing, so the result depends on read order:
          // content "ab" with total 0 hashes "ab0".
          HashTotal = Hash(content + HashTotal);
          ReadCount++;
          var doc = jQuery.FromObject(jQuery.ParseXml(content));
          var bd = new BlogData();
          bd.channelLink = doc.Find("channel link").First().GetText();
          bd.title = doc.Find("channel description").First().GetText();
          bd.name = doc.Find("channel item title").First().GetText();
          bd.description = doc.Find("channel item description").First().GetText();
          bd.link = doc.Find("channel item link").First().GetText();
          bd.pubDate = doc.Find("channel item pubDate").First().GetText();
          // Matches either form the parsed content:encoded element name may take.
          bd.content = doc.Find("channel item encoded, channel item [nodeName='content:encoded']").First().GetText();
          // With no image in the post, img has no value and BlogBox's null check skips the image
          // link.
          bd.img = ((jQueryObject)Script.Literal("jQuery(jQuery.parseHTML({0}, document.implementation.createHTMLDocument('')))", bd.content)).Find("img").First().GetAttribute("src");
          awp.Done(bd);
        }
      }).Fail(delegate {
        Inform.Error("Failed reading blog at {0}", url);
        awp.Done();
      });
    }

    public static void GetBlogHashesAw(Await awp, string[] names)
    {
      HashTotal = ReadCount = 0;
      var aws = new Await();
      foreach (var name in names)
        aws.AddAw(GetBlogRssAw, name);
      aws.Commit(awp);
    }
         
    public static int Hash(string s)
    {
      var hash = 0;
      for (var i = 0; i < s.Length; i++) {
        // Each character code is weighted by its 1-based position: "ab" gives 97*1 + 98*2 = 293.
        hash += (s.CharCodeAt(i) * (i+1));
      }
      return (int)Math.Abs(hash);
    }
  }
}
