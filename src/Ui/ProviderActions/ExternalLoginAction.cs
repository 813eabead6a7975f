using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
        
        public string Username { get; set; }
        
        public string Provider { get; set; }
        
        public bool SwitchUser { get; set; }

        /// <summary>
        /// Correlation id for the direct access to web manager.
        /// </summary>
        public Guid? LiveAppInstance { get; set; }
    }
}
