/*
 * Hosts a TinyMCE list editor inside a given element and keeps its list in step with a per-list
 * JSON snapshot in BrowserUser and a shared BelriniaClipboard entry. The static constructor defers
 * the CSS, the pop-up container and an editor precache. A view is built through InitAw: the
 * constructor lays out the div and textarea, the options callback adjusts size and flags, and
 * InitAw2 waits for layout, the session lock, editor start-up and data restore before adding gear,
 * closer and stars. Every view registers in ListViews by id. Close stores a last time, then sets
 * _closing, which makes later async restore and store steps abort.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Serialization;
using jQueryApi;
using ZendeNex;

namespace DrateVan {

[IgnoreNamespace]
 public class BelriniaListView : BelriniaListControl 
 {
  /// <summary>
  /// #PopListFixer is position fixed, so it shows at the viewport's bottom right even though its
  /// #PopListAnchor parent is pushed to left -10000px.
  /// </summary>
  private const string Css = @"
div.BelriniaListView {
    display: inline-block;
    position: relative;
    border: 1px solid rgba(0,0,0,.15);
    border-radius: 7px;
    padding: 6px;
    margin: 2px;
}
#PopListAnchor div.BelriniaListView {
    background: rgba(236,236,236,.65);
}
div.BelriniaListView textarea {
    position: relative;
    border: none;
    padding: 0;
    margin: 0;
    width: 100%;
    height: 500px;
    font-family: lucida, arial;
    font-size: 12pt;
}
img.BelriniaListViewCloser {
    position: absolute;
    top: -8px;
    right: -8px;
    width: 20px;
    height: 20px;
    cursor: pointer;
    z-index: 1;
}
div.xListPopBtn {
    height: 24px;
}
div.ListPopBtn img {
    width: 24px;
    height: 24px;
}
#PopListAnchor {
    position: absolute;
    top: 0;
    left: -10000px;
    width: 283px;
    height: 290px;
    margin: 0;
    padding: 0;
    z-index: 100;
}
#PopListFixer {
    position: fixed;
    right: 20px;
    bottom: 0;
    width: 283px;
    height: 290px;
    z-index: 100;
}
";
  public const string PopListId = "PopList";
  /// <summary>
  /// PopUsrList finds the toolbar link by its current title and swaps this title with
  /// CloseListBtnTitle, so the two titles must stay distinct.
  /// </summary>
  public const string WriteListBtnTitle = "rampage list";
  private const string CloseListBtnTitle = "close rampage list";
  /// <summary>
  /// Registry keyed by list id: the constructor adds or replaces the entry for its id, and Close
  /// removes it.
  /// </summary>
  public static Dictionary<string, BelriniaListView> ListViews = new Dictionary<string, BelriniaListView>();
  public bool Closer;
  public string CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "closebtn34.png");
  public jQueryEventHandler CloserFn;
  public Dictionary<string, object> EdOptions;
  public bool Gear;
  public int Height;
  readonly string ListIdSelector;
  public bool Stars;
  public int Width;
  jQueryObject _div;
  readonly jQueryObject _hostEl;
  readonly TinyMce _mce = new TinyMce();
  jQueryObject _textarea;
  /// <summary>
  /// Set inside Close only after the final store has run; restore, store, ReStars, ReplaceData and
  /// the deferred gear check it and stop.
  /// </summary>
  bool _closing;
  public BelriniaListViewData ViewData = new BelriniaListViewData();
  static bool _popListIsUp;
  static BelriniaListView _popList;

  /// <summary>
  /// Lets PreCacheEditor and PopUsrList call Close with no event argument; it binds to
  /// Close(jQueryEvent).
  /// </summary>
  [AlternateSignature]
  public extern void Close();

  static BelriniaListView()
  {
   // The setup runs through Alnerio.Defer rather than during type initialisation; the CSS is added
   // once, keyed by the type's full name.
   Alnerio.Defer(() => {
    MyCss.AddStyleOnce(typeof(BelriniaListView).FullName, Css);
    AddListPopToPage();
    PreCacheEditor();
    Storage.DefaultLocal("@PreventGearLink", false);
   });
  }

  private BelriniaListView(string listId, jQueryObject hostEl, Action<BelriniaListView> optFn)
  {
   _hostEl = hostEl;
   // A null listId gets a fresh id from Alnerio.NewId, and the same id names the textarea, the
   // registry entry and the data.
   ViewData.listId = ListId = listId ?? Alnerio.NewId;
   ListViews[ListId] = this;
   ListIdSelector = "#" + ListId;
   CloserFn = Close;
   _div = jQuery.FromHtml("<div class='BelriniaListView'/>").AppendTo(_hostEl);
   _textarea = jQuery.FromHtml("<textarea id='" + ListId + "'/>")
    .AppendTo(_div);
   // jQuery.Extend copies into a new object, so the shared TinyMce.ListEdit defaults are not
   // changed; the setup hook moves the cursor to the end whenever the editor gains focus.
   EdOptions = (Dictionary<string, object>)jQuery.Extend(new object(), TinyMce.ListEdit, new Dictionary<string, object> {
    { "content_css", "/files/belrinia/css/placemat.tinymce.css" },
    { "setup",
      new Action<object>(ed => { Script.Literal("{0}.on('focus', {1})", ed, new Action(delegate { TinyMce.CursorToEnd(ed); })); }) }
   });
   // The callback runs after EdOptions exists and before sizing, so it can set Width, Height,
   // flags and replace content_css.
   if (optFn != null) optFn(this);
   // prepare div, and lay out editor
   if (Width > 0) {
    _div.Width(Width);
    _textarea.Width(Width - 14);
   }
   // With no Height the textarea keeps the 500px CSS height; Height 250 gives 236 px.
   if (Height > 0) _textarea.Height(Height - 14);
  }

  public static void InitAw(Await awp, string listId, jQueryObject hostEl, Action<BelriniaListView> optFn)
  {
   new BelriniaListView(listId, hostEl, optFn).InitAw2(awp);
  }

  private void InitAw2(Await awp)
  {
   // Waits until the div has laid out taller than 100 px before the editor is started on the
   // textarea.
   new Await()
    .WaitDx(() => (_div.GetHeight() > 100))
    .AddDx((Await a) => {
     Inform.Debug("BelriniaListView.Init() id = {0}", ListId);
    })
    .AddAw(BrowserUser.WaitSessionLockAw)
    .AddAw(TinyMce.InitAw, ListIdSelector, EdOptions)
    .AddAw(RestoreDataAsyncAw)
    .AddDx((Await a) => {
     // The gear is added 100 ms later to the editor's toolbar, and skipped if the view began
     // closing meanwhile.
     if (Gear) Alnerio.Defer(() => {
      if (!_closing) new BelriniaGear(jQuery.Select("div.mce-toolbar", TinyMce.MceContainer(ListId)));
     }, 100);
     if (Closer) {
      // The closer goes on the host element, not the inner div, so Close's _hostEl.Empty removes
      // it too.
      jQuery.FromHtml("<img class='BelriniaListViewCloser' title='close' src='"
       + CloseBtnFace + "'>")
       .Click(CloserFn)
       .AppendTo(_hostEl);
     }
     if (Stars) ReStars();
     Start();
    })
    .AddDx((Await aw) => { aw.Result = this; })
    .Commit(awp);
  }

  protected void RestoreDataAsyncAw(Await awp)
  {
   new Await()
    .AddAw(BrowserUser.WaitSessionLockAw)
    .AddAw(BelriniaClipboard.RetrieveClipboardAw)
    .AddDx(a => {
     // A close that began while waiting aborts the caller's whole chain, so no data is written
     // into a closing editor.
     if (_closing) {
      awp.Abort();
      return;
     }
     // No clipboard entry for this id gives an empty list.
     ViewData = (BelriniaListViewData)BelriniaClipboard.Get(ListId) ?? new BelriniaListViewData();
     Data = ViewData.list;
     ViewData.listId = ListId;
     string html = BelriniaList.ConvertToHtml(Data);
     _textarea.Html(html);
     if (Stars) ReStars();
    })
    .Commit(awp);
  }

  /// <summary>
  /// Rebuilds the list from the editor's li elements and compares its JSON with the BrowserUser
  /// snapshot; nothing is written when they match.
  /// </summary>
  protected override void StoreDataAsyncAw(Await awp)
  {
   new Await()
    .AddAw(BrowserUser.WaitSessionLockAw)
    .AddDx(a => {
     if (_closing) {
      awp.Abort();
      return;
     }
     string prevText = (string)BrowserUser.Retrieve(ListId);
     Data = ViewData.list = BelriniaList.ListFromDom(TinyMce.MceElements("li", ListId));
     ViewData.listId = ListId;
     ViewData.utc_modified = new Date().GetTime();
     string nextText = Json.Stringify(Data);
     if (prevText != nextText) {
      // Persists only when TickInterval is 0; Close sets it to 0 first so its final store writes.
      // Stars are redrawn on any change either way.
      if (TickInterval == 0) {
       BrowserUser.Store(ListId, nextText);
       BelriniaClipboard.Set(ListId, ViewData);
       BelriniaClipboard.StoreClipboardAw(Await.AsyncAw);
      }
      if (Stars) ReStars();
     }
    })
    .Commit(awp);
  }

  /// <summary>
  /// Same comparison as StoreDataAsyncAw, without writing anything.
  /// </summary>
  public override bool IsDirty()
  {
   string prevText = (string)BrowserUser.Retrieve(ListId);
   string nextText = Json.Stringify(BelriniaList.ListFromDom(TinyMce.MceElements("li", ListId)));
   return prevText != nextText;
  }

  /// <summary>
  /// Writes the clipboard and the snapshot first, then restores from them, so the editor shows the
  /// new list and the next store compares against it rather than the old one.
  /// </summary>
  public void ReplaceData(BelriniaListViewData data)
  {
   if (_closing) return;
   BelriniaClipboard.Set(ListId, data);
   BrowserUser.Store(ListId, Json.Stringify(data.list));
   BelriniaClipboard.StoreClipboardAw(Await.AsyncAw);
   RestoreDataAsyncAw(Await.AsyncAw);
  }

  /// <summary>
  /// Clears stars of every view, then pairs the i-th entry of Data with the i-th li element,
  /// relying on both being in the same order.
  /// </summary>
  private void ReStars()
  {
   if (_closing) return;
   BelriniaStar.ClearAll();
   int i = 0;
   jQueryObject edEls = TinyMce.MceElements("li", ListId);
   foreach (var kvp in Data) {
    new BelriniaStar(ListId, i, edEls[i], kvp.Value.Level).ui.AppendTo(TinyMce.MceEditArea(ListId));
    i += 1;
   }
  }

  public static void StopAll()
  {
   foreach (KeyValuePair<string, BelriniaListView> kvp in ListViews) {
    kvp.Value.Stop();
   }
  }

  public void Close(jQueryEvent e)
  {
   Inform.Debug("BelriniaListView.Close() id = {0}", ListId);
   // Stop and TickInterval 0 come before the store so the last edit is persisted; _closing is set
   // only after it, since the store aborts on _closing.
   Stop();
   TickInterval = 0;
   new Await()
    .AddAw(StoreDataAsyncAw)
    .AddDx((Await a) => {
     _closing = true;
     TinyMce.Close(ListId);
     _hostEl.Empty();
     ListViews.Remove(ListId);
    })
    .Commit();
  }

  /// <summary>
  /// Copies the view's data under another clipboard key and persists the clipboard.
  /// </summary>
  public static void ClipListAw(Await awp, string fromListId, string clipboardKey)
  {
   new Await()
    .AddDx(a => {
     BelriniaListView vw = GetListById(fromListId);
     BelriniaClipboard.Set(clipboardKey, vw.ViewData);
    })
    .AddAw(BelriniaClipboard.StoreClipboardAw)
    .Commit(awp);
  }

  public static void RetrieveListAw(Await awp, string clipKey, string listIdTo)
  {
   new Await()
    .AddAw(BrowserUser.WaitSessionLockAw)
    .AddAw(BelriniaClipboard.RetrieveClipboardAw)
    .AddDx(a => {
     // The entry is removed once read, so a clip is moved into listIdTo only once; a missing key
     // leaves the target unchanged.
     BelriniaListViewData vwData = (BelriniaListViewData)BelriniaClipboard.Get(clipKey);
     if (vwData != null) {
      BelriniaClipboard.Remove(clipKey);
      BelriniaListView vw = GetListById(listIdTo);
      vw.ReplaceData(vwData);
     }
    })
    .Commit(awp);
  }

  private static void AddListPopToPage()
  {
   //page container
   jQuery.FromHtml("<div id='PopListAnchor'><div id='PopListFixer'></div></div>")
    .AppendTo(Document.Body);
  }

  public static void PopUsrList(jQueryEvent e)
  {
   // Toggle: a second call closes the pop list and restores the link title.
   if (_popListIsUp) {
    if (_popList != null) _popList.Close();
    _popListIsUp = false;
    jQuery.Select("div.BelriniaToolFace a[title='" + BelriniaListView.CloseListBtnTitle + "']").Attribute("title", WriteListBtnTitle);
   } else {
    new Await()
     .AddDl((Await aw) => {
      // The flag is set before the editor starts, so a click during start-up takes the close
      // branch.
      _popListIsUp = true;
      jQuery.Select("div.BelriniaToolFace a[title='" + WriteListBtnTitle + "']").Attribute("title", CloseListBtnTitle);
      InitAw(
       aw,
       PopListId,
       jQuery.Select("#PopListFixer"),
       vw => {
        vw.Width = 265;
        vw.Height = 250;
        vw.Gear = true;
        vw.Stars = false;
        vw.Closer = true;
        // The closer calls PopUsrList, so closing by the image goes through the same toggle and
        // title reset.
        vw.CloserFn = PopUsrList;
        vw.EdOptions["content_css"] = "/files/belrinia/css/poplist.tinymce.css";
       }
      );
     })
     .AddDx((Await aw) => { _popList = (BelriniaListView)aw.Result; })
     .AddDx(a => {
      TinyMce.Focus(PopListId);
      TinyMce.CursorToEnd(PopListId);
     })
     .Commit();
   }
  }

  /// <summary>
  /// Reads the list from the live editor DOM, not from stored data; an unknown id returns null.
  /// </summary>
  public static string GetListHtml(string listId)
  {
   BelriniaListView found = GetListById(listId);
   if (found == null) return null;
   var list = BelriniaList.ListFromDom(TinyMce.MceElements("li", found.ListId));
   return BelriniaList.ConvertToHtml(list);
  }

  public static BelriniaListView GetListById(string listId)
  {
   return ListViews[listId];
  }

  /// <summary>
  /// Starts and then closes a throwaway editor named TempList.
  /// </summary>
  private static void PreCacheEditor()
  {
   //to precache we are appending a temp editor to the body
   //just off screen and waiting a moment before removing it
   jQueryObject temp = jQuery.FromHtml("<div style='position:absolute;top:-10000px;left:-10000px'/>").AppendTo(Document.Body);
   new Await()
    .AddDl(aw => {
     BelriniaListView.InitAw(aw, "TempList", temp,
      vw => {
       vw.Width = 265;
       vw.Height = 250;
       vw.Gear = true;
       vw.Stars = true;
       vw.Closer = true;
       vw.CloserFn = PopUsrList;
       vw.EdOptions["content_css"] = "/files/belrinia/css/poplist.tinymce.css";
      }
     );
    })
    .AddDx(aw => {
     BelriniaListView vw = (BelriniaListView)aw.Result;
     vw.Close();
     temp.Remove();
    })
    .Commit();
  }

 } // end class BelriniaListView



 public sealed class BelriniaListViewData
 {
  public string listId;
  public Dictionary<string, BelriniaListItem> list = new Dictionary<string, BelriniaListItem>();
  public double utc_modified;
 } //end class BelriniaListViewData

}
