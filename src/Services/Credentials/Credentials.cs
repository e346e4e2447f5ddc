/*
 * Sign-in details that CredentialsService saves and loads as JSON.
 */
namespace InformerNew.Services.Credentials
{
	public class Credentials
	{
		public string Login { get; set; }
		public string Password { get; set; }
		public string Uri { get; set; }
		public bool IsNtlm { get; set; }
	}
}
