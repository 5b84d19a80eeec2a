/*
 * A chat user is identified only by its userID string.
 */
namespace DALBEVEL {

  public struct ChatUser {
    public string userID;
  }

}
