/*
 * Declares two handler signatures, each taking a sender and EventArgs.
 */
using System;

namespace OXDoc
{
    public delegate void OnTradeServerReset(object sender, EventArgs e);

    public delegate void OnAccountAliasChanged(object sender, EventArgs e);
}
