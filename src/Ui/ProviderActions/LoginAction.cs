using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        /// <summary>
        /// Go to login or welcome page, if there is more stuff to do and there is an option to go to overview instead of doing the remediation.
        /// </summary>
        public bool GoToLogin { get; private set; }

        /// <summary>
        /// Authenticating is a physical connection attempt to the controller, will include TCP and TLS for gateway, and TLS for web manager.
        /// </summary>
        public bool Authenticating { get => Processing; set => Processing = value; }
        
        public void SubmitWithLinks(bool goToLogin = false)
        {
            GoToLogin = goToLogin;
            SubmitWithProcessing();
        }
        
        /// <summary>
        /// Only forwards to ServiceResponse, so an override there changes this path too.
        /// </summary>
        public void PlapResponse(IConfiguratorManager configurationManager)
        {
            ServiceResponse(configurationManager);
        }

        /// <summary>
        /// This method is used in the service layer of the controller communication,
        /// and will get the latest settings on the action for submit to the controller.
        /// The action is responsible for itself to have more than one usage (sisu and stored databases glue behind the scenes in the action).
        /// </summary>
        public virtual void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException($"Identity provider is not supported");
        }
    }
}
