/*
 * Declares the delegate signature used for alert event handlers.
 */
using System;

namespace Plugins
{
    #region delegate
    public delegate void AlertHandler(object sender, EventArgs e);
    #endregion
}
