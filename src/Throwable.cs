/*
 * Moves the object in an arc toward a target transform at a set speed, then calls the supplied
 * action once with this object.
 */
using UnityEngine;
using System;

public class Throwable : MonoBehaviour {
    public float speed = 10f, height = 0.125f;
    private Transform _to;
    private Vector3 _from;
    private float _curTime, _throwTime, _throwHeight;
    private Action<GameObject> _action;
    public void ThrowTo(Transform to, Vector3 from, Action<GameObject> action) {
        Vector3 tp = to.position;
        float len = (tp - from).magnitude;
        _to = to;
        _from = from;
        _curTime = 0f;
        // A distance of 5 at speed 10 takes 0.5 seconds and peaks 0.625 above the straight line.
        _throwTime = len / speed;
        _throwHeight = len * height;
        _action = action;
    }
	protected void Update () {
		if (_to != null) {
            float u;
            if ((_curTime += Time.deltaTime) >= _throwTime) {
                // Cleared before the callback so the action runs once and Update stops moving the
                // object.
                _to = null;
                _action(gameObject);
            }else {
                u = (_curTime / _throwTime);
                Vector3 point = Vector3.Lerp(_from, _to.position, u);
                point.y += Mathf.Sin(u * Mathf.PI) * _throwHeight;
                transform.position = point;
            }
        }
	}
}
