namespace AdobeSignVaultApp.src.Helper
{
	/// <summary>
	/// Class that hold a detailed user Information
	///
	/// </summary>
	public class DetailedUserInfoEx
	{
		/// <summary>
		/// Gets or Sets Email
		/// </summary>
		public string email { get; set; }

		/// <summary>
		/// Gets or Sets Id
		/// </summary>
		public string id { get; set; }

		/// <summary>
		/// Gets or Sets IsAccountAdmin
		/// </summary>
		public bool isAccountAdmin { get; set; }

		/// <summary>
		/// Gets or Sets AccountId
		/// </summary>
		public string accountId { get; set; }

		/// <summary>
		/// Gets or Sets Company
		/// </summary>
		public string company { get; set; }

		/// <summary>
		/// Gets or Sets FirstName
		/// </summary>
		public string firstName { get; set; }

		/// <summary>
		/// Gets or Sets LastName
		/// </summary>
		public string lastName { get; set; }
	}
}
