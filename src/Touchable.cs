/*
 * Touch info per finger, and a handler taking a touch state and an index.
 */
using UnityEngine;

public struct TouchInfo {
  public int fingerId;
  public TouchPhase phase;
  public Vector2 position;
}

public interface Touchable {
  void HandleTouch(TouchState state, int index);
}
