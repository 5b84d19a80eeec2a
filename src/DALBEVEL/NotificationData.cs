/*
 * A notification carries its type, an ID, a title, a message, an icon sprite and how long to show
 * it in seconds.
 */
using UnityEngine;

namespace DALBEVEL {

  public enum NotificationTypes {
    AchievementUnlocked,
    ChallengeComplete,
    LevelChange,
    RankChange,
    GachaWin,
    Purchase,
    BetWon
  }

  public struct NotificationData {
    public NotificationTypes Type;
    public string ID;
    public string Title;
    public string Message;
    public Sprite Icon;
    public float TimeToShowSeconds;
  }

}
