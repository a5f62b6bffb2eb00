/*
 * Runs a one-second timer that asks subclasses to save through StoreDataAsyncAw, and saves once
 * more on page unload if IsDirty reports changes; both hooks do nothing here.
 */
using System;
using System.Html;
using ZendeNex;
using jQueryApi;

namespace DrateVan
{
    public class BelriniaListControl : BelriniaList
    {
        int _tmr;
        protected int TickInterval;

        protected void Start()
        {
            Stop();

            _tmr = Window.SetInterval(Tick, 1000);
            // Unbinding the namespaced handler before binding leaves a single unload handler
            // however often Start runs.
            jQuery.FromObject(Window.Self).Unbind("beforeunload.Gameon").Bind("beforeunload.Gameon", (e) =>
            {
                if (_tmr != 0 && IsDirty())
                {
                    TickInterval = 0;
                    StoreDataAsyncAw(Await.AsyncAw);
                }
            });
        }

        public void Stop()
        {
            int tmr = _tmr;
            // The field is zeroed before the interval is cleared, so the unload handler sees the
            // control as stopped.
            _tmr = 0;
            Window.ClearInterval(tmr);
        }

        private void Tick()
        {
            try
            {
                // Cycles 0, 1, 2 and back to 0: from 2 the next tick gives 0.
                TickInterval = (TickInterval >= 2) ? 0 : TickInterval + 1;
                if (!(bool)Storage.GetLocal("@HaltListTicks")) StoreDataAsyncAw(Await.AsyncAw);
            }
            catch (Exception e) { Inform.Error( "{0} : {1}", e, e.Message); }
        }


        protected virtual void StoreDataAsyncAw(Await awp) { }
        public virtual bool IsDirty() { return false; }
    }
}
