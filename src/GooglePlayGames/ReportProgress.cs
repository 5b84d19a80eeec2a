/*
 * Reports a double progress for an ID, answering through a bool callback.
 */
using System;

namespace GooglePlayGames
{
  internal delegate void ReportProgress(string id, double progress, Action<bool> callback);
}
