using System;

namespace Mimerex.Helpdesk
{
    /// <summary>
    /// Centralized class for do API library configuration such as default user or other configurations
    /// </summary>
    /// <remarks>All methods are static, class does not need to have any instance.</remarks>
    [Obsolete("Třída zůstává jako zpětná kompatibilita pro customizace z verze 10.1. Nově používejte třídu " + nameof(Mimerex.Helpdesk.ApiUtils) + ".")]
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public static class APIConfig
    {

        /// <summary>
        /// Configures MIMEREX API
        /// </summary>
        /// <param name="personId">id of user, who is making request</param>
        [Obsolete("Metoda zůstává jako zpětná kompatibilita pro customizace z verze 10.1. Nově používejte třídu " + nameof(Mimerex.Helpdesk.ApiUtils) + ".")]
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public static void ConfigureMimerexAPI(int personId)
        {
            // Only forwards to ApiUtils.SetCurrentUser, so this behaves exactly like calling it
            // directly. New code should use ApiUtils, as the Obsolete attribute states.
            ApiUtils.SetCurrentUser(personId);
        }
    }
}
