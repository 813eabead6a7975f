/*
 * Works like the certificate-password action, but its SignedData factory takes one string, and a
 * settable Pin holds the entered value; both are stored without validation.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificatePinAction : UserAction
    {
        /// <summary>
        /// Properties concerning the remedy.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }
        
        /// <summary>
        /// Nothing in this class invokes the factory or passes Pin to it; the caller chooses the
        /// argument.
        /// </summary>
        public Func<string, SignedData> CreateSignedDataFunction { get; }
        
        public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, string groupId, Func<string, SignedData> createSignedDataFunction)
            : base(id, message, null, groupId, false)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        /// <summary>
        /// Set after construction and null until then.
        /// </summary>
        public string Pin { get; set; }

        public override string Type => "enterPasswordCertificatePin";
    }
}
