/// <summary>
/// Implementers expose a short network ID and take int signals.
/// </summary>
public interface Signals {
  
  short netID {
    get;
  }
  void OnSignal(int data);
  
}
