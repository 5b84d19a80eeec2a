/*
 * A named channel with join, chat and subscription flags that can publish and unsubscribe.
 */
namespace DALBEVEL {
  public interface IChatChannel {
    string Channel {get;}
    bool Joining { get; }
    bool CanChat { get; }
    bool Subscribed { get; }
    void Publish(object message);
    void Unsubscribe();
  }
}
