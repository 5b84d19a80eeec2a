/*
 * Receives Noteable events, runs string actions and toggles the back button.
 */
namespace DALBEVEL {
  public interface IEventListener {
    void OnEvent(Noteable what);
    string[] currentActionParts {get;}
    void DoAction(string action);
    void ActivateBackButton(bool activate);
  }
}
