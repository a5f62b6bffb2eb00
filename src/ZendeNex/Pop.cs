/*
 * Shows absolutely positioned popup dialogs. The constructor puts a hidden div into the body, adds
 * the shared stylesheet once, and stores the instance under PopKey so event handlers can find it
 * again through GetPop. Options are collected in PopOptions.Set, which accepts a function, a
 * message string or an options object. Configure then adds buttons, overlays and the message,
 * binds keys, and positions and shows the element. Close runs OkFn or CancelFn depending on
 * _success, then CloseFn, tears down the DOM, the overlays and the key binding, and reports the
 * result to the Await that Aw attached. The static _popList tracks open pops for CloseAll and
 * CloseOthers.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;
using jQueryApi.UI;
using System.Runtime.CompilerServices;

namespace ZendeNex
{
	#region Pop

	public class Pop
	{
		public const string PopKey = "PopInstance";
		const string ClassCss = 
@"
div.BelriniaPop {
    position: absolute;
    border: none;
    padding: 0;
    background: #DDD;
    width: 450px;
    min-height: 200px;
	-moz-box-shadow: inset 0 -2px 10px 4px #000;
	-webkit-box-shadow: inset 0 -2px 10px 4px #000;
	box-shadow: inset 0 -2px 10px 4px #000;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
    -moz-box-sizing: border-box;
    -webkit-box-sizing: border-box;
    box-sizing: border-box;
    font-family: helvetica,arial;
    font-size: 12pt;
background: #ffccff; /* Old browsers */
background: -moz-linear-gradient(top, #ffffff 1%, #8ab66b 79%, #398235 100%); /* FF3.6+ */
background: -webkit-gradient(linear, left top, left bottom, color-stop(1%,#ffffff), color-stop(79%,#8ab66b), color-stop(100%,#398235)); /* Chrome,Safari4+ */
background: -webkit-linear-gradient(top, #ffffff 1%,#8ab66b 79%,#398235 100%); /* Chrome10+,Safari5.1+ */
background: -o-linear-gradient(top, #ffffff 1%,#8ab66b 79%,#398235 100%); /* Opera 11.10+ */
background: -ms-linear-gradient(top, #ffffff 1%,#8ab66b 79%,#398235 100%); /* IE10+ */
background: linear-gradient(to bottom, #ffffff 1%,#8ab66b 79%,#398235 100%); /* W3C */
filter: progid:DXImageTransform.Microsoft.gradient( startColorstr='#ffffff', endColorstr='#398235',GradientType=0 ); /* IE6-9 */
}
div.BelriniaPop div.NsbPopMsg {
    margin: 24px;
}
div.BelriniaPop.BelriniaPopHasButtons {
    padding: 24px 24px 70px 24px;
}
div.BelriniaPop button.OkBtn, div.BelriniaPop button.CancelBtn {
    position: absolute;
    width: 80px;
    bottom: 25px;
}
div.BelriniaPop button.OkBtn {
    right: 80px;
}
div.BelriniaPop button.CancelBtn {
    left: 80px;
}
div.BelriniaPop.BelriniaPopOk {
    padding: 30px 65px 70px 65px;
    text-align: center;
}
div.BelriniaPop img.Closer {
    position: absolute;
    width: 24px;
    height: 24px;
    top: -10px;
    right: -10px;
    cursor: pointer;
}
div.BelriniaPop img.Closer.Dim {
    opacity: 1;
}
div.BelriniaPop div.NsbPopHandle {
    height: 12px;
    margin: 0;
    padding: 0;
    background-color: rgba(128,128,128,.25);
    border-bottom: 1px solid rgba(0,0,0,.25);
    -webkit-border-top-left-radius: 19px;
    -webkit-border-top-right-radius: 19px;
    -moz-border-radius-topleft: 19px;
    -moz-border-radius-topright: 19px;
    border-top-left-radius: 19px;
    border-top-right-radius: 19px;
}
div.BelriniaPopSplash {
    position: absolute;
    background: transparent;
}

div.BelriniaPop.NsbPopInfo {
    display: inline-block;
    font-family: arial;
    font-size: 9pt;
    text-align: left;
    min-height: 100px;
    border: 1px solid grey;
	-webkit-border-radius: 7px;
	-moz-border-radius: 7px;
	border-radius: 7px;
    -webkit-box-shadow: 3px 3px 18px rgba(50, 50, 50, 0.85);
    -moz-box-shadow:    3px 3px 18px rgba(50, 50, 50, 0.85);
    box-shadow:         3px 3px 18px rgba(50, 50, 50, 0.85);
background: #feffe8; /* Old browsers */
background: -moz-linear-gradient(top, #feffe8 0%, #d6dbbf 100%); /* FF3.6+ */
background: -webkit-gradient(linear, left top, left bottom, color-stop(0%,#feffe8), color-stop(100%,#d6dbbf)); /* Chrome,Safari4+ */
background: -webkit-linear-gradient(top, #feffe8 0%,#d6dbbf 100%); /* Chrome10+,Safari5.1+ */
background: -o-linear-gradient(top, #feffe8 0%,#d6dbbf 100%); /* Opera 11.10+ */
background: -ms-linear-gradient(top, #feffe8 0%,#d6dbbf 100%); /* IE10+ */
background: linear-gradient(to bottom, #feffe8 0%,#d6dbbf 100%); /* W3C */
filter: progid:DXImageTransform.Microsoft.gradient( startColorstr='#feffe8', endColorstr='#d6dbbf',GradientType=0 ); /* IE6-9 */
}
div.BelriniaPop.NsbPopInfo div.NsbPopMsg {
    margin: 4px 12px;
}
div.BelriniaPop.NsbPopInfo div.NsbPopHandle {
    -webkit-border-top-left-radius: 6px;
    -webkit-border-top-right-radius: 6px;
    -moz-border-radius-topleft: 6px;
    -moz-border-radius-topright: 6px;
    border-top-left-radius: 6px;
    border-top-right-radius: 6px;
}
        ";
		public readonly string Id;
		public bool Closed;
		public jQueryObject Msg;
		public PopOptions Opt;
		public jQueryObject Splash;
		public PositionObject Element;
		Await _awp;

		public Pop()
		{
			// Alnerio.NewId makes the element id unique for each instance.
			Id = "Id" + Alnerio.NewId;
			Opt = new PopOptions(this);
			MyCss.AddStyleOnce(typeof (Pop).FullName, ClassCss);
			// The div starts hidden at -1000,-1000 so nothing shows before Configure positions it.
			Element = (PositionObject)jQuery
				.FromHtml("<div id='" + Id + "' class='BelriniaPop XBelriniaPop' style='position:absolute;top:-1000px;left:-1000px;'/>")
				.AppendTo(Document.Body)
				.Data(PopKey, this)
				.Hide();
		}

		static readonly List<Pop> _popList = new List<Pop>();
		public static Pop GetPop(jQueryEvent e)
		{
			// Walks up from the event target to the nearest XBelriniaPop element. That marker
			// class stays even when NoBelriniaPopClass removes BelriniaPop.
			return (Pop)jQuery.FromElement(e.Target).Closest(".XBelriniaPop").GetDataValue(PopKey);
		}

		#region Close

		readonly jQueryEventHandler _noOpt = (jQueryEventHandler)Script.Literal("function(){}");
		/// <summary>
		/// Unique jQuery event namespace, so Close unbinds only this pop's keydown handler from the
		/// document.
		/// </summary>
		readonly string _myBindClass = "." + Alnerio.NewId;
		/// <summary>
		/// Starts true, so a plain Close() (for example from the Enter key) counts as OK.
		/// </summary>
		bool _success = true;

		/// <summary>
		/// AlternateSignature overloads give other call shapes for the same function. The
		/// implementation receives whatever is passed, which is why PopOptions.Set checks the
		/// script type of its argument.
		/// </summary>
		[AlternateSignature]
		public extern void Close(jQueryEvent e);

		public void Close()
		{
			// The Closed flag makes Close run once; a second call does nothing, so callbacks never
			// fire twice.
			if (Closed) return;
			Closed = true;
			if (_success && Opt.OkFn != null) Opt.OkFn(null);
			else if (!_success && Opt.CancelFn != null) Opt.CancelFn(null);
			if (Opt.CloseFn != null) Opt.CloseFn(null);
			jQuery.Document.Unbind(_myBindClass);
			_popList.Remove(this);
			Element.Remove();
			if (Splash != null) Splash.Remove();
			// Undoes the overlays that Configure turned on.
			if (Opt.Glass) Surface.GlassOff(true);
			if (Opt.Hider) Surface.Hider(false);
			Element.RemoveData(PopKey);
			Opt.Pop = null;
			// _awp is set only by Aw. The Await gets true for OK or Enter, and false for Cancel,
			// Esc, the closer image or a click on the glass.
			if (_awp != null) _awp.Done(_success);
		}

		#endregion Close

		[AlternateSignature]
		extern void OnOk();

		void OnOk(jQueryEvent e)
		{
			_success = true;
			Close();
		}

		[AlternateSignature]
		public extern void Cancel();

		public void Cancel(jQueryEvent e)
		{
			_success = false;
			Close();
		}

		[AlternateSignature]
		public extern Pop Configure();

		[AlternateSignature]
		public extern Pop Configure(PopOptions opt);

		/// <summary>
		/// Configure() with no argument leaves fn undefined, so only the options already set are
		/// applied.
		/// </summary>
		public Pop Configure(Action<PopOptions> fn)
		{
			if (fn != null) Opt.Set(fn);
			if (Opt.Glass)
			{
				// The glass cancels the pop when clicked, unless NoGlassClose is set. The element
				// is appended to the body again so it comes after the overlay.
				Surface.Glass(Opt.NoGlassClose? null : new jQueryEventHandler(Cancel));
				Element.AppendTo(Document.Body).AddClass("AboveGlass");
			}
			if (Opt.Hider)
			{
				Surface.Hider(true);
				Element.AppendTo(Document.Body).AddClass("AboveHider");
			}
			// Width is applied only when positive; 0 keeps the stylesheet's 450px.
			if (Opt.Width > 0)
				Element.CSS(new Dictionary("width", Opt.Width));
			if (Opt.Ok)
			{
				Element.AddClass("BelriniaPopHasButtons");
				jQuery
					.FromHtml("<button class='OkBtn'/>")
					.AppendTo(Element)
					.Html(Opt.OkFace ?? "Ok")
					.Click(OnOk);
			}
			if (Opt.Cancel)
			{
				Element.AddClass("BelriniaPopHasButtons");
				jQuery
					.FromHtml("<button class='CancelBtn'/>")
					.AppendTo(Element)
					.Html(Opt.CancelFace ?? "Cancel")
					.Click(Cancel);
			}
			// The close image loses its Dim class while hovered, and a click on it cancels the
			// pop.
			if (Opt.Closer)
				jQuery.FromHtml("<img class='Closer Dim' title='close'/>")
					.AppendTo(Element)
					.Attribute("src", Opt.CloseBtnFace)
					.MouseEnter(e => { jQuery.FromElement(e.Target).RemoveClass("Dim"); })
					.MouseLeave(e => { jQuery.FromElement(e.Target).AddClass("Dim"); })
					.Click(Cancel);
			if (Opt.Id != null) Element.Attribute("Id", Opt.Id);
			if (Opt.NoBelriniaPopClass) Element.RemoveClass("BelriniaPop");
			if (Opt.Classes != null) Element.AddClass(Opt.Classes);
			if (Opt.Css != null) Element.CSS(Opt.Css);
			if (Opt.Style != null) MyCss.AddStyleOnce(Opt.Style);
			if (Opt.Msg != null)
				Msg = jQuery.FromHtml("<div class='NsbPopMsg'/>")
					.Html(Opt.Msg)
					.PrependTo(Element);
			jQuery.Document.Bind("keydown" + _myBindClass, KeyDownEv);
			// The pop is shown almost transparent so it can be measured and positioned. Its
			// opacity is then cleared and it is hidden again, so the fade starts from hidden.
			Element.CSS(new Dictionary("opacity", 0.01)).Show();
			// Top and Left both 0 mean "not set": the pop is centred horizontally, 150px below the
			// top of the window.
			if (Opt.Top == 0 && Opt.Left == 0)
				Element.Position(new PositionOptions(
					"my", "center top",
					"at", "center top+150",
					"of", Window.Self
				));
			else
				Element.CSS(new Dictionary(
					"top", Opt.Top,
					"left", Opt.Left
				));
			Element.CSS(new Dictionary("opacity", "")).Hide();
			// Fade defaults to 300ms; 0 shows the pop at once.
			if (Opt.Fade != 0)
				Element.FadeIn(Opt.Fade);
			else
				Element.Show();
			// Deferred so the target exists and is visible before it is clicked and focused.
			if (Opt.FocusTo != null)
				Alnerio.Defer(() => jQuery.Select(Opt.FocusTo).Click().Focus());
			// NoAddList keeps the pop out of CloseAll and CloseOthers.
			if (!Opt.NoAddList) _popList.Add(this);
			// ModifyFn runs last, after the element is fully built.
			if (Opt.ModifyFn != null)
				Opt.ModifyFn(Opt);
			return this;
		}

		void KeyDownEv(jQueryEvent e)
		{
			// The handler is bound on the document, so every open pop with a binding reacts to the
			// key.
			switch (e.Which)
			{
				// Esc (27) cancels the pop unless NoEscKey is set.
				case 27:
					if (Opt.NoEscKey) return;
					Alnerio.CancelEvent(e);
					Cancel();
					break;
				// Enter (13) closes the pop as a success unless NoRetKey is set.
				case 13:
					if (Opt.NoRetKey) return;
					Alnerio.CancelEvent(e);
					Close();
					break;
			}
		}

		[AlternateSignature]
		public static extern void Info(string msg);

		[AlternateSignature]
		public static extern void Info(PopOptions opt);

		public static void Info(Action<PopOptions> fn)
		{
			// Info(string) and Info(PopOptions) reach here too, with fn holding the string or the
			// object.
			InfoAw(Await.AsyncAw, fn);
		}

		[AlternateSignature]
		public static extern void Ok(string msg);

		[AlternateSignature]
		public static extern void Ok(PopOptions opt);

		public static void Ok(Action<PopOptions> fn)
		{
			OkAw(Await.AsyncAw, fn);
		}

		[AlternateSignature]
		public static extern void OkCancel(string msg);

		[AlternateSignature]
		public static extern void OkCancel(PopOptions opt);

		public static void OkCancel(Action<PopOptions> fn)
		{
			OkCancelAw(Await.AsyncAw, fn);
		}

		[AlternateSignature]
		public static extern void InfoAw(Await awp, string msg);

		[AlternateSignature]
		public static extern void InfoAw(Await awp, PopOptions opts);

		public static void InfoAw(Await awp, Action<PopOptions> fn)
		{
			// Order matters: Common first, then the info look, then the caller's fn last so it can
			// override both. po2.Pop already exists, because the options belong to the pop built
			// in Aw.
			Aw(awp, po => po.Set(Common).Set(po2 =>
			{
				po2.Closer = true;
				po2.Pop.Element.AddClass("NsbPopInfo");
			}).Set(fn));
		}

		[AlternateSignature]
		public static extern void OkAw(Await awp, string msg);

		[AlternateSignature]
		public static extern void OkAw(Await awp, PopOptions opts);

		/// <summary>
		/// Applies the common options, adds an OK button and shows the pop for the Await
		/// </summary>
		public static void OkAw(Await awp, Action<PopOptions> fn)
		{
			Aw(awp, po => po.Set(Common).SetOk(true).Set(fn));
		}

		[AlternateSignature]
		public static extern void OkCancelAw(Await awp, string msg);

		[AlternateSignature]
		public static extern void OkCancelAw(Await awp, PopOptions opts);

		public static void OkCancelAw(Await awp, Action<PopOptions> fn)
		{
			// Same as OkAw, but also adds a Cancel button, so the Await can receive false.
			Aw(awp, po => po.Set(Common).SetOk(true).SetCancel(true).Set(fn));
		}

		[AlternateSignature]
		public static extern void Aw(Await awp, string msg);

		[AlternateSignature]
		public static extern void Aw(Await awp, PopOptions opts);

		public static void Aw(Await awp, Action<PopOptions> fn)
		{
			var pop = new Pop();
			// _awp must be set before Configure, because Close reads it to report the result.
			pop._awp = awp;
			pop.Opt.Set(fn);
			pop.Configure();
		}

		jQueryEventHandler OkFn()
		{
			jQueryEventHandler okFn;
			if ((okFn = Opt.OkFn) != null || Opt.Ok)
			{
				Opt.Ok = true;
				return e =>
				{
					_success = true;
					if (okFn != null) okFn(e);
					Opt.OkFn = null;
					Close();
				};
			}
			return null;
		}

		jQueryEventHandler CancelFn()
		{
			jQueryEventHandler cancelFn;
			if ((cancelFn = Opt.CancelFn) != null || Opt.Cancel)
			{
				Opt.Cancel = true;
				return e =>
				{
					_success = false;
					if (cancelFn != null) cancelFn(e);
					Opt.CancelFn = null;
					Close();
				};
			}
			return null;
		}

		public static void Common(PopOptions po)
		{
			// Preset for the static helpers: the hider overlay plus BelriniaPopOk, which centres
			// the text and pads the pop.
			po.Hider = true;
			po.Classes = "BelriniaPopOk";
		}

		[AlternateSignature]
		public static extern void CloseAll();

		public static void CloseAll(jQueryEvent e)
		{
			// Iterates over a copy because Close removes each pop from _popList.
			foreach (var pop in _popList.Clone())
			{
				pop.Close();
			}
		}

		public void CloseOthers()
		{
			foreach (var pop in _popList.Clone())
			{
				if (pop != this) pop.Close();
			}
		}

		public jQueryObject AddSplash(int top, int right, int bottom, int left)
		{
			// Only one splash per pop.
			System.Diagnostics.Debug.Assert(Splash == null, "Splash not null");
			var offset = Element.GetOffset();
			// The splash wraps the pop in transparent padding, shifted up and left by the top and
			// left amounts so the pop does not move. Example: a pop at offset (200,300) with
			// AddSplash(10,20,10,20) gives a splash at top 190 and left 280, and the pop sits
			// inside its padding at 200,300.
			Splash = jQuery.FromHtml("<div class='BelriniaPopSplash'/>")
				.CSS(new Dictionary(
					"top", offset.Top - top,
					"left", offset.Left - left,
					"padding-top", top,
					"padding-right", right,
					"padding-bottom", bottom,
					"padding-left", left
				));
			// The splash gets the same stacking classes as the pop, so it lies above the overlays
			// too.
			if (Opt.Hider) Splash.AddClass("AboveHider");
			if (Opt.Glass) Splash.AddClass("AboveGlass");
			if (Opt.Classes != null) Splash.AddClass(Opt.Classes);
			Element
				.CSS(new Dictionary("position", "relative", "top", 0, "left", 0));
			Splash.InsertBefore(Element);
			Element.AppendTo(Splash);
			return Splash;
		}
	}

	#endregion Pop

	#region PopOptions
	/// <summary>
	/// Settings read by Pop.Configure and Pop.Close. Pop refers back to the owning pop until Close
	/// clears it.
	/// </summary>
	public sealed class PopOptions
	{
		public jQueryEventHandler CancelFn;
		public jQueryEventHandler OkFn;
		public jQueryEventHandler CloseFn;
		public string CancelFace;
		public string Classes;
		public bool Closer;
		public Dictionary Css;
		public bool DragBar;
		public bool Draggable;
		public string FocusTo;
		public bool Glass;
		public bool Hider;
		public string Id;
		public int Left;
		public Action<PopOptions> ModifyFn;
		public string Msg;
		public bool NoAddList;
		public bool NoEscKey, NoGlassClose, NoBelriniaPopClass, NoRetKey;
		public bool Ok;
		public string OkFace;
		public Pop Pop;
		public string Style;
		public int Top;
		public int Width;
		public string CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "close20.png");
		/// <summary>
		/// Fade length in milliseconds.
		/// </summary>
		public int Fade = 300;
		public bool Cancel;

		[AlternateSignature]
		public extern PopOptions Set(string msg);

		[AlternateSignature]
		public extern PopOptions Set(PopOptions opt);

		public PopOptions(Pop pop)
		{
			Pop = pop;
		}

		public PopOptions SetOk(bool ic)
		{
			Ok = true;
			return this;
		}

		public PopOptions SetCancel(bool ic)
		{
			Cancel = true;
			return this;
		}

		/// <summary>
		/// A function is called with these options, a string becomes the message, and anything else
		/// is deep-merged with jQuery.Extend. jQuery skips null and undefined sources, so those
		/// change nothing.
		/// </summary>
		public PopOptions Set(Action<PopOptions> fn)
		{
			var typ = Type.GetScriptType(fn);
			switch (typ)
			{
				case "function":
					fn(this);
					return this;
				case "string":
					Msg = (string)(object)fn;
					return this;
			}
			jQuery.Extend(true, this, (PopOptions)(object)fn);
			return this;
		}
	}
	#endregion PopOptions
}
