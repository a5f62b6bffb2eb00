/*
 * Renders a blog summary into the first div matching "div.BlogBox" plus the given name, using feed
 * data fetched asynchronously. Show returns at once when no such div exists, so styles are
 * injected and the feed requested only when a box is present. After RssReader.GetBlogRssAw
 * finishes, its result is cast to BlogData and the div is cleared and rebuilt. The rebuilt box
 * holds a heading, a linked title, an optional linked image, a text excerpt and a read-more link.
 * StripHtml parses the post HTML and drops its images so only the text is used.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;

namespace ObsaVex
{
  public static class BlogBox
  {
    /// <summary>
    /// The numbered classes hide their divs until Show adds BlogBox, whose "display: block
    /// !important" overrides that; the excerpt is clipped at 198px.
    /// </summary>
    const string Css = @"
.BlogBox1, .BlogBox2, .BlogBox3, .BlogBox4 {
    display: none;
}
div.BlogBox {
    display: block !important;
    padding: 0 20px 20px 20px;
    margin-bottom: 20px;
    border: 2px solid rgba(0,0,0,.11);
}
div.BlogBox h2 {
}
div.BlogBox h3 {
    font-size: 14pt;
    margin-bottom: 5px;
}
div.BlogBox a.BlogMoreLink {
    font-size: 10pt;
}
img.BlogImg {
    width: 100px;
    float: left;
    margin-top: 6px;
    margin-right: 14px;
}
div.BlogBox p.BlogParagraph {
    max-height: 198px;
    overflow: hidden;
}
";
    /**
     * we shall use sequential apis to arrange data sets and their success
     * ajax callbacks. *jQuery sucks at this*
     */
    public static void Show(string name)
    {
      // For example, name "2" selects div.BlogBox2.
      var div = jQuery.Select("div.BlogBox" + name).First();
      if (div.Length == 0) return;
      MyCss.AddStyleOnce(typeof(BlogBox).FullName, Css);

      new Await()
        .AddAw(RssReader.GetBlogRssAw, name)
        .AddDx(aw => {
          var data = (BlogData)aw.Result;
          // On a failed fetch the div is left untouched and stays hidden.
          if (data == null) return;
          
          // Empty clears earlier content, so a repeated Show does not duplicate the box.
          div.Empty().AddClass("BlogBox");
          jQuery.FromHtml("<h2/>").Text(data.title).AppendTo(div);
          jQuery.FromHtml("<a/>")
            .Html(jQuery.FromHtml("<h3/>").Text(data.name))
            .AppendTo(div)
            .Attribute("href", data.channelLink);
          if (data.img != null)
            jQuery.FromHtml("<a/>")
              .Html(jQuery.FromHtml("<img class='BlogImg'/>").Attribute("src", data.img))
              .AppendTo(div)
              .Attribute("href", data.channelLink);
          jQuery.FromHtml("<p class='BlogParagraph'/>").Text(StripHtml(data.content).GetText()).AppendTo(div);
          jQuery.FromHtml("<a class='BlogMoreLink'/>").Attribute("href", data.channelLink).Html("read more...").AppendTo(div);

        })
        .Commit();
    }

    public static jQueryObject StripHtml(string html)
    {
      // The markup is built inside a separate document made by createHTMLDocument, not the live
      // page.
      var jQuery_html = (jQueryObject)Script.Literal("jQuery(jQuery.parseHTML({0}, document.implementation.createHTMLDocument('')))", html);
      jQuery_html.Find("img").Remove();
      return jQuery_html;
    }
  }
}
