/*
 * Adds a clickable gear icon to a host element. The icon opens a popup that sends the current list
 * by email or copies it to a placemat clipboard key. The constructor injects the CSS once and
 * routes the icon's click to GearClick, which builds the popup from the Html markup and hooks up
 * its buttons. The last address typed into the email field is kept in _savedData under "to":
 * FillData loads it from BrowserUser storage, and StoreData writes it back when the popup closes.
 * SendMail and SendToPlacemat both close all popups and then run their work through an Await
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;
using ZendeNex;


namespace DrateVan
{
    [IgnoreNamespace]
    public class BelriniaGear
    {
        /// <summary>
        /// Styles for the gear icon, its popup and the blast panel; the constructor adds them only
        /// once per type name, so creating several gears adds no duplicate styles.
        /// </summary>
        const string Css =
@"
div.BelriniaGear {
    position: absolute;
    top: 2px;
    right: 3px;
    width: 28px;
    height: 28px;
    border: 1px solid rgba(0,0,0,.15);
    text-align: center;
    line-height: 28px;
    border-radius: 3px;
    cursor: pointer;
}
div.BelriniaGear:hover {
    background: rgba(0,0,0,.05);
}
div.BelriniaGear img {
    width: 25px;
    height: 40px;
    vertical-align: middle;
    position: absolute;
    top: -20px;
    left: 3px;
}

div.BelriniaPop.NsbPopInfo.BelriniaGearPop {
    position: absolute;
    border: none;
    padding: 0;
    background: #DDD;
    width: 450px;
    min-height: 200px;
	-webkit-border-radius: 7px;
	-moz-border-radius: 7px;
	border-radius: 7px;
    -moz-box-sizing: border-box;
    -webkit-box-sizing: border-box;
    box-sizing: border-box;
    font-family: 'lucida grande', tahoma, verdana, arial, sans-serif;
    font-size: 12pt;
    color: black;
    border: 8px solid rgb(156,156,156);
}
div.BelriniaPop.NsbPopInfo.BelriniaGearPop div.NsbPopMsg {
    margin: 34px 50px;
}
div.BelriniaPop.NsbPopInfo.BelriniaGearPop img.Closer {
    top: -21px;
    right: -21px;
}
.mce-btn button {
    padding: 4px 10px;
    font-size: 14px;
    line-height: 20px;
    cursor: pointer;
    color: rgb(51, 51, 51);
    text-align: center;
    overflow: visible;
    -webkit-appearance: none;
}

#BelriniaBlast div.ComingSoon {
    background: url(/files/belrinia/img2/ComingSoon400.png);
}
#BelriniaBlast div.ComingSoon button {
    opacity: .75;
}
#BelriniaBlast img.Pow {
    width: 64px;
    vertical-align: middle;
    float: right;
}
";

        private static readonly string GearUrl = Uri.Join(Project.Config.ImgPath2, "UpWhooshCurveArrow34.png");

        /// <summary>
        /// Popup body; GearClick gives handlers only to the email and placemat buttons, and the
        /// buttons inside the ComingSoon block get none.
        /// </summary>
        const string Html =
@"
<div id='BelriniaBlast'>
<h2><i>Blast this list ...</i>&nbsp;<img class='Pow' src='/files/belrinia/img2/pow64.png'></h2>
<input id='blastEmail' type='text'> 
<button class='email'>in an email</button><br>
<hr>
<button class='placemat'>to a placemat</button><br>
<hr>
<div class='ComingSoon'>
<button class='facebook'>to Facebook</button><br>
<button class='gladheart'>to a glad heart</button><br>
<button class='rampage'>to a public rampage</button><br>
</div>
</div>
";

        const string StorageKey = "BelriniaGear";

        /// <summary>
        /// Holds the remembered destination address under "to"; FillData replaces the whole
        /// dictionary with the stored one.
        /// </summary>
        private Dictionary<string, object> _savedData = new Dictionary<string, object>();

        public BelriniaGear(jQueryObject hostEl)
        {
            MyCss.AddStyleOnce(typeof(BelriniaGear).FullName, Css);
            jQuery.FromHtml("<div class='BelriniaGear' title='blast this list!'/>")
            .Append(
                jQuery.FromHtml("<img/>").Attribute("src", GearUrl)
            )
            .AppendTo(hostEl)
            .Click(GearClick);
        }

        private void GearClick(jQueryEvent e)
        {
            Pop.Info((po) =>
            {
                po.Closer = true; po.Classes = "BelriniaGearPop"; po.Msg = Html;
                po.CloseBtnFace = Uri.Join(Project.Config.ImgPath2, "closebtn34.png");
                // Runs once the popup element exists, which is why the button lookups and the
                // field prefill happen here rather than right after Pop.Info.
                po.ModifyFn = (a) =>
                {
                    po.Pop.Element.Find("button.email").Click(SendMail);
                    po.Pop.Element.Find("button.placemat").Click(SendToPlacemat);
                    po.Pop.Element.Find("#blastEmail").Value((string)_savedData["to"]);
                    po.CloseFn = StoreData;
                };

            });

            // On connect, FillData reloads the stored address; it finds the field by id, so the
            // field is only updated if the popup is in the page.
            FbApi.OnConnect(FillData);
        }

        private void FillData()
        {
            _savedData = (Dictionary<string, object>)((Dictionary)BrowserUser.Retrieve(StorageKey) ?? new Dictionary());
            jQueryObject el = jQuery.Select("#blastEmail");
            // Keeps whatever is already in the field and uses the stored address only when the
            // field is empty.
            el.Value(Script.Value<string>(el.GetValue(), (string)_savedData["to"]));
        }

        private void StoreData(jQueryEvent e)
        {
            _savedData["to"] = jQuery.Select("#blastEmail").GetValue();
            BrowserUser.Store(StorageKey, _savedData);
        }

        private void SendMail(jQueryEvent e)
        {
            string content = BelriniaListView.GetListHtml(BelriniaListView.PopListId);
            // Reads the typed address before Pop.CloseAll removes the field.
            _savedData["to"] = jQuery.Select("#blastEmail").GetValue();

            Pop.CloseAll();
            Surface.Spinner(true);
            // The spinner is shown before the chain starts, and the chain's step after the send
            // turns it off.
            new Await()
            .AddAw(CloudMail.SendMailAw, new Dictionary
                      (
                         "from", "sender@mail.example", 
                         "to", _savedData["to"],
                         "subject", "play nexus list blast",
                         "content", content
                      ))
           .AddFn(Surface.Spinner, false)
           .Commit();
        }

        private void SendToPlacemat(jQueryEvent e)
        {
            // First copies the popup list under the configured clipboard key; only then are popups
            // closed, all lists stopped and the page sent away, unless the local
            // "@PreventGearLink" flag is set.
            new Await()
            .AddAw(BelriniaListView.ClipListAw, BelriniaListView.PopListId, Project.Config.PlacematClipboardKey)
            .AddAw((a) =>
            {
                Pop.CloseAll();
                BelriniaListView.StopAll();
                if (!(bool)Storage.GetLocal("@PreventGearLink")) Window.Location.Href = "http://placemat.example";
            })
            .Commit();
        }
    }
}
