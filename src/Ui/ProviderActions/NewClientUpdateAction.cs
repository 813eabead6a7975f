/*
 * Describes an available client update with a fixed id and the type key clientNewUpdate; the link
 * and download state are set through properties after construction.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class NewClientUpdateAction : UserAction
    {
        private const string FixedId = "new-client-update";
        
        public string UpdateLink { get; set; }
        
        public bool IsDownloading { get; set; }

        public bool IsInformed { get; set; }
        
        public bool IsUpgradableGnomeSoftware { get; set; }

        public override string Type => "clientNewUpdate";

        /// <summary>
        /// No message is passed to the base; all data comes through the properties.
        /// </summary>
        public NewClientUpdateAction() 
            : base(FixedId, null, null, null, false)
        {
        }
    }
}
