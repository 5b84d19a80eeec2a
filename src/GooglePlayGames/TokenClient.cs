/*
 * Supplies the email, directly or by callback, an access token and an ID token for a server client
 * ID, and sets a rationale.
 */
using System;
using GooglePlayGames.BasicApi;

namespace GooglePlayGames
{
  internal interface TokenClient
  {
    string GetEmail();

    void GetEmail(Action<CommonStatusCodes, string> callback);

    string GetAccessToken();

    void GetIdToken(string serverClientId, Action<string> idTokenCallback);

    void SetRationale(string rationale);
  }
}
