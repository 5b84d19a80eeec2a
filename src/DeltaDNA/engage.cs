/*
 * Callback shape for a response string, a status code and an error string.
 */
namespace DeltaDNA
{
  public delegate void EngageResponse(string response, int statusCode, string error);
}
