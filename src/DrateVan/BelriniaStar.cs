/*
 * Draws a clickable five-star bar beside each list item of an editor and keeps each item's rating
 * in its jQuery data under "level". Each star registers in the static Stars map by editor id and
 * index; one namespaced scroll handler per window repositions all of them through ReMetric. A
 * click sets the level from where the bar was hit and calls OnClickStar. ClearAll removes every
 * bar and empties the map.
 */
using ZendeNex;
using jQueryApi;
using System.Collections.Generic;
using System;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;

namespace DrateVan {
 [IgnoreNamespace]
 public class BelriniaStar 
 {
  const string Css = @"
div.ListStars {
    position: absolute;
    width: 80px;
    height: 16px;
    margin: 0;
    padding: 0;
    border: none;
    background: #FFF;
    cursor: default;
    border-radius: 3px;
}
div.ListStars.Unrated {
    background: rgb(228,228,228);
}
div.ListStars div {
    position: absolute;
    top: 0;
    left: 0;
    padding: 0;
    margin: 0;
    width: 100%;
    height: 100%;
    background: rgba(255,215,0,.65);
}
div.ListStars img {
    position: absolute;
    top: 0;
    left: 0;
    width: 80px;
    height: 16px;
}
";
  /// <summary>
  /// Bar offsets from the item's page offset: 34 px down and 120 px to the left.
  /// </summary>
  const int Top = 34;
  const int Left = -120;
  const int UiWidth = 80;
  public jQueryObject ui;
  public string eid;
  public jQueryObject el;
  public int idx;
  public double level;
  public int number;
  public static Action<BelriniaStar> OnClickStar;
  /// <summary>
  /// Keyed by editor id and item index, e.g. "PopList.2"; a new star for the same key replaces the
  /// entry.
  /// </summary>
  public static readonly Dictionary<string, BelriniaStar> Stars = new Dictionary<string, BelriniaStar>();

  public BelriniaStar(string editId, int i, Element edEl, double lvl)
  {
   MyCss.AddStyleOnce(typeof(BelriniaStar).FullName, Css);
   eid = editId;
   idx = i;
   Stars[editId + "." + i] = this;
   el = jQuery.FromElement(edEl);
   // A level already stored on the element wins over lvl.
   level = Script.Value((double)el.GetDataValue("level"), lvl);
   // Level 0 gives 0 (unrated); 0.1 gives 1; 0.5 gives ParseInt(2.5) + 1 = 3.
   number = (level == 0) ? 0 : Number.ParseInt(5 * level) + 1;
   el.Data("level", level);

   int top = el.Closest("body").GetScrollTop();
   // Unbinding first keeps one ScrollStars handler per window however many stars are built.
   Metrics.OwnerWindow(el)
    .Unbind("scroll.BelriniaStar")
    .Bind("scroll.BelriniaStar", ScrollStars);
   int height = Metrics.OwnerWindow(el).GetHeight();
   ui = jQuery.FromHtml("<div class='ListStars'><div></div><img src='" + Uri.Join(Project.Config.ImgPath2, "fivestars80.png") + "'></div>")
    .Click(ClickStar)
    .Data("star", this);
   ReMetric(ui, el, top, height);
   DisplayStarLevel();
  }

  /// <summary>
  /// Item at offset top 100 with scroll 80 gives top 54, shown; the bar hides above 34 or past 34 +
  /// winHeight - 10.
  /// </summary>
  public static void ReMetric(jQueryObject ui, jQueryObject el, int scrollTop, int winHeight)
  {
   try {
    jQueryPosition pos = el.GetOffset();
    int top = pos.Top + Top - scrollTop;
    ui.CSS(new Dictionary { { "top", top }, { "left", pos.Left + Left } });
    if (top < Top || top > (Top + winHeight - 10)) ui.Hide();
    else ui.Show();
   }
   catch (Exception x) {
    Inform.Warn("{0}", x);
   }
  }

  public static void ScrollStars(jQueryEvent e)
  {
   try {
    jQueryObject win = jQuery.FromElement(e.Target).Find("body");  //listens to window
    int top = win.GetScrollTop();
    int height = Metrics.OwnerWindow(win).GetHeight();
    foreach (KeyValuePair<string, BelriniaStar> kvp in Stars) {
     ReMetric(kvp.Value.ui, kvp.Value.el, top, height);
    }
   }
   catch (Exception) {
   }
  }

  public static void ClickStar(jQueryEvent e)
  {
   jQueryObject container = jQuery.FromElement(e.Target).Closest("div.ListStars");
   BelriniaStar star = (BelriniaStar)container.GetDataValue("star");
   // Level is the fraction of the bar's width left of the click: 40 px into an 80 px bar gives
   // 0.5, so number 3.
   star.level = (e.PageX - star.ui.GetOffset().Left) / star.ui.GetWidth();
   star.el.Data("level", star.level);
   star.number = Number.ParseInt(5 * star.level) + 1;
   star.DisplayStarLevel();
   if (OnClickStar != null) OnClickStar(star);
  }

  public static double GetLevel(jQueryObject el)
  {
   return Script.Value((double)el.GetDataValue("level"), 0);
  }

  void DisplayStarLevel()
  {
   if (number > 0) ui.RemoveClass("Unrated");
   else ui.AddClass("Unrated");
   // The gold fill is number fifths of 80 px: number 3 gives 48 px.
   jQuery.Select("div", ui).Width(Number.ParseInt(number * UiWidth / 5));
  }

  public void Remove()
  {
   ui.Remove();
   el = null;
   ui = null;
  } //end Remove

  public static void ClearAll()
  {
   // Each bar leaves the page first; the map is emptied after the loop.
   foreach (KeyValuePair<string, BelriniaStar> kvp in Stars) {
    kvp.Value.Remove();
   }
   Stars.Clear();
  }

 } //end class BelriniaStar

}
