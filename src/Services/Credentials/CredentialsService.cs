using Newtonsoft.Json;

namespace InformerNew.Services.Credentials
{
	/// <summary>
	/// Keeps the last successful sign-in in a JSON file under the local application data folder.
	/// </summary>
	public class CredentialsService
	{
		static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Informer", "credentials.json");

		/// <summary>
		/// Returns null when nothing has been saved.
		/// </summary>
		public Credentials LoadCredentials()
		{
			return File.Exists(FilePath) ? JsonConvert.DeserializeObject<Credentials>(File.ReadAllText(FilePath)) : null;
		}

		public void SaveCredentials(Credentials credentials)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			File.WriteAllText(FilePath, JsonConvert.SerializeObject(credentials));
		}
	}
}
