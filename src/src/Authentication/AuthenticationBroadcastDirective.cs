using MFiles.VAF.AppTasks;
using System;
using System.Runtime.Serialization;

namespace AdobeSignVaultApp.src.Authentication
{
	/// <summary>
	/// A BroadcastDirective for initiating the authentication request and receiving the authentication code.
	/// </summary>
	[DataContract]
	public class AuthenticationBroadcastDirective : BroadcastDirective
	{

		/// <summary>
		/// The authentication data.
		/// </summary>
		[DataMember]
		public String AuthenticationData { get; set; }
	}
}
