/*
 * Fetches the current user's activities by posting the contact Id to a REST endpoint and returns
 * them as a list, with the DTO types mirroring the JSON reply. UserSettings must already be
 * loaded. A failed or empty reply gives null instead.
 */
using InformerNew.Services;
using InformerNew.ViewModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InformerNew.Utils
{
	public class ActivityUtils
	{
		UserDataService _userDataService { get; set; }

		public ActivityUtils(UserDataService userDataService)
		{
			_userDataService = userDataService;
		}

		public async Task<List<GetActivitiesResult>> GetActivitiesAsync()
		{
			string url = "/0/rest/ValmevioInformerSettingsService/GetActivities";
			// Produces a body such as {"userId":"<guid>"}, where the Guid uses its default
			// 36-character hyphenated form.
			string reqBody = "{\"userId\":\"" + _userDataService.UserSettings.CurrentContact.Id.ToString() + "\"}";
			HttpClientServices.Result<GetActivities> res = await _userDataService.HttpClientServices.PostRequestAsync<GetActivities>(url, reqBody);
			try
			{
				return res.Response.GetActivitiesResult.ToList();
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
	public class GetActivities
	{
		public GetActivitiesResult[] GetActivitiesResult { get; set; }
	}

	public class GetActivitiesResult
	{
		public Guid Id { get; set; }
		public string Title { get; set; }
		public DateTime StartDate { get; set; }
		public DateTime DueDate { get; set; }
		public string Owner { get; set; }

		/// <summary>
		/// Activities are equal by Id alone, and a null argument throws NullReferenceException.
		/// </summary>
		public bool Compare(GetActivitiesResult activity)
		{
			if (Id == activity.Id)
			{
				return true;
			}
			else return false;
		}
	}
}
