/*
 * Shows an info popup with two buttons when constructed, and its ModifyFn callback takes the popup
 * from opt.Pop to bind their clicks. Publish closes the popup, then calls RewritePage.StoreDoc;
 * log out closes it, then passes the click event to BrowserUser.Logout.
 */
using jQueryApi;
using ObsaVex;
using ZendeNex;

namespace Project
{
    // ===========================================
    //  The admin's popup: publish this page, log out
    //
    public class AdminPop
    {
        public AdminPop()
        {
            Pop.Info(delegate(PopOptions po) {
                // The AdminPublish and AdminLogout classes in this markup are what the two Find
                // calls below select.
                po.Msg = "<h3 style='text-align:center'>you are admin</h3>"
                    + "<button class='AdminPublish'>publish this page</button> "
                    + "<button class='AdminLogout'>log out</button>";
                po.ModifyFn = delegate(PopOptions opt) {
                    Pop pop = opt.Pop;
                    pop.Element.Find("button.AdminPublish").Click(delegate(jQueryEvent e) {
                        pop.Close();
                        RewritePage.StoreDoc();
                    });
                    pop.Element.Find("button.AdminLogout").Click(delegate(jQueryEvent e) {
                        pop.Close();
                        BrowserUser.Logout(e);
                    });
                };
            });
        }
    }
}
