/*
 * Declares a view class holding only a parameterless constructor that sets nothing.
 */
using InformerNew.Services.Credentials;
using InformerNew.ViewModel;

namespace InformerNew.View
{
	public class MainPageView
	{
		public MainPageView()
		{
		}
	}
}
