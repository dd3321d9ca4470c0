/*
 * Holds the OAuth redirect URI setting; the same default is set for the configuration editor and
 * by the property initializer, so both agree.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace AdobeSignVaultApp
{
  [DataContract]
  public class AuthenticationConfiguration
  {
    [DataMember]
    [JsonConfEditor(IsRequired = false, Label = "Redirect URI",
    HelpText = "The redirect URI of the OAuth authentication. It must be the same as the one used in the authentication request.",
    DefaultValue = "https://www.vendor.example")]
    public string RedirectUri { get; set; } = "https://www.vendor.example";
  }
}
