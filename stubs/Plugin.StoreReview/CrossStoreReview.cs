// Stand-in for the Plugin.StoreReview package: a review request is printed on the stand-in phone's output.
namespace Plugin.StoreReview
{
	public static class CrossStoreReview
	{
		public static IStoreReview Current { get; } = new PhoneStoreReview();
	}

	public interface IStoreReview
	{
		void RequestReview();
		void OpenStoreReviewPage(string appId);
	}

	class PhoneStoreReview : IStoreReview
	{
		public void RequestReview()
		{
			Phone.Phone.Print("[store review] review requested");
		}

		public void OpenStoreReviewPage(string appId)
		{
			Phone.Phone.Print("[store review] store page of " + appId);
		}
	}
}
