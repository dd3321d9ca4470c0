using Newtonsoft.Json;

namespace AdobeSignVaultApp.src.WebhookEvents
{
    /// <summary>
    /// The webhook notification payload sent by Adobe Acrobat Sign.
    /// </summary>
    public class AdobeAcrobatSignEvent
    {
        public string webhookId { get; set; }

        [JsonProperty("event")]
        public string @event { get; set; }

        public AgreementBase agreement { get; set; }
    }

    /// <summary>
    /// The agreement part of the webhook notification payload.
    /// </summary>
    public class AgreementBase
    {
        public string id { get; set; }
        public string createdDate { get; set; }
        public string status { get; set; }
        public string message { get; set; }
    }
}
