/*
 * Implementers expose a readable and writable shake acceleration vector.
 */
using UnityEngine;

public interface Shakeable {

  Vector3 shakeAcceleration { 
    get; 
    set;
  }

}
