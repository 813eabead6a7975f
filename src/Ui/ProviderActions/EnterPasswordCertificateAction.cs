/*
 * Asks for a certificate password as a user action. It carries the remedy properties and a
 * parameterless factory that produces SignedData, and the type key enterPasswordCertificate
 * identifies it.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        /// <summary>
        /// Properties concerning the remedy.
        /// </summary>
        public RemedyProperties RemedyProperties { get; }

        /// <summary>
        /// Stored as given; null is not rejected, and nothing in this class invokes it.
        /// </summary>
        public Func<SignedData> CreateSignedDataFunction { get; }

        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, string groupId, Func<SignedData> createSignedDataFunction)
            : base(id, message, null, groupId, false)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
