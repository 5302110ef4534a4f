/*
 * Turns a FetchRequest into a FetchResponse through one fetch method.
 */
namespace nivonatts
{
public interface Fetcher
{
  FetchResponse fetch( FetchRequest request );
}
}
