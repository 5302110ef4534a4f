/*
 * One method that turns a FetchRequest into a FetchResponse.
 */
namespace nivonatts
{
	public interface IQuarotoFetch
	{
		FetchResponse fetch(FetchRequest request);
	}
}
