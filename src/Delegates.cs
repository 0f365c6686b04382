/*
 * Declares delegate types. Eight of them share the (object, EventArgs) shape of a timer Tick
 * handler, and one receives a GlobalInventory. These are declarations only; nothing here creates
 * or invokes them.
 */
using System;
using Decal.Adapter.Wrappers;
using Decal.Adapter;
using System.Windows.Forms;

namespace EvviBex
{
    internal delegate void loadTimerGIV_Tick(object sender, EventArgs e);

    internal delegate void secureTimerMSU_Tick(object sender, EventArgs e);

    internal delegate void autoTimerMSU_Tick(object sender, EventArgs e);

    internal delegate void secureTimerGIV_Tick(object sender, EventArgs e);

    internal delegate void secureTimerWOP_Tick(object sender, EventArgs e);

    internal delegate void secureTimerWT_Tick(object sender, EventArgs e);

    internal delegate void secureTimerCT_Tick(object sender, EventArgs e);

    internal delegate void secureTimerDIP_Tick(object sender, EventArgs e);

    internal delegate void onGlobalInventoryChange(GlobalInventory inv);
}
