/*
 * Wraps the page's TinyMCE editors: Api reads the global tinymce object from the window, and the
 * id-based helpers look an editor up with Api.get to reach its container, body, edit area, focus
 * or removal. InitAw starts editors through the jQuery tinymce plugin and marks an Await done from
 * oninit. The abstract classes below only give types to the script objects' members that these
 * helpers call.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;

namespace ZendeNex {
 // The project's wrapper over TinyMCE 4 and its jQuery plugin (jquery.tinymce.js),
 // which makes jQuery's html(), empty() and remove() reach the editors
 public class TinyMce
 {
  public static readonly Dictionary<string, object> ListEdit = new Dictionary<string, object> {
   { "plugins", "lists" },
   { "toolbar", "bold italic underline | numlist bullist" },
   { "menubar", false },
   { "statusbar", false },
   { "resize", false }
  };

  public static TinyMceApi Api
  {
   get { return (TinyMceApi)Type.GetField(Window.Self, "tinymce"); }
  }

  // done when the editor is up
  public static void InitAw(Await awp, string selector, object options)
  {
   // extend copies into a fresh empty object, so the caller's options object is left as it was,
   // and the oninit added last overrides any oninit the caller gave.
   object opts = jQuery.Extend(new object(), options, new Dictionary<string, object> {
    { "oninit", new Action(delegate { awp.Done(); }) }
   });
   Script.Literal("{0}.tinymce({1})", jQuery.Select(selector), opts);
  }

  // given an editor or a list id
  public static void CursorToEnd(object editor)
  {
   TinyMceEditor ed = Type.GetScriptType(editor) == "string" ? Api.get((string)editor) : (TinyMceEditor)editor;
   // Selecting the body's whole content and then collapsing with toStart false leaves the caret
   // after the last content.
   ed.selection.select(ed.getBody(), true);
   ed.selection.collapse(false);
  }

  public static jQueryObject MceContainer(string id)
  {
   return jQuery.FromElement(Api.get(id).getContainer());
  }

  public static jQueryObject MceElements(string tag, string id)
  {
   return jQuery.FromElement(Api.get(id).getBody()).Find(tag);
  }

  public static jQueryObject MceEditArea(string id)
  {
   return jQuery.Select("div.mce-edit-area", MceContainer(id));
  }

  public static void Close(string id)
  {
   Api.get(id).remove();
  }

  public static void Focus(string id)
  {
   Api.get(id).focus();
  }
 }

 // TinyMCE's JS objects
 public abstract class TinyMceApi
 {
  public TinyMceEditor get(string id) { return null; }
 }

 public abstract class TinyMceEditor
 {
  public TinyMceSelection selection;
  public Element getBody() { return null; }
  public Element getContainer() { return null; }
  public void focus() {}
  public void remove() {}
 }

 public abstract class TinyMceSelection
 {
  public void select(Element node, bool content) {}
  public void collapse(bool toStart) {}
 }
}
