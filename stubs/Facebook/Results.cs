// Stand-in for the Facebook SDK's result types (Facebook.Unity): what a login or a Graph API call
// hands back to its callback.
namespace Facebook.Unity
{
	public interface IResult
	{
		// Null when the call did not fail.
		string Error { get; }
	}

	public interface ILoginResult : IResult
	{
	}

	public interface IGraphResult : IResult
	{
		string RawResult { get; }

		UnityEngine.Texture2D Texture { get; }
	}
}
