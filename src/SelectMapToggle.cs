/*
 * A map list toggle that reports its map index and new checked state to a callback. Initialise
 * sets the label, the starting state, the index and the callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

class SelectMapToggle : MonoBehaviour {

    public Text label;
    public Toggle toggle;

    int _mapIndex;
    Action<int, bool> _callback;

    public void Initialise(int mapIndex, string text, bool check, Action<int,bool> callback)
    {
        label.text = text;
        // Setting isOn here may raise the toggle's change event before _callback is stored.
        toggle.isOn = check;

        _mapIndex = mapIndex;
        _callback = callback;
    }

    public void OnMapSelection()
    {
        if (null != _callback)
        {
            _callback(_mapIndex, toggle.isOn);
        }
        else
        {
            Debug.LogFormat("Unitialised toggle. Index {0}, On? {1}", _mapIndex, toggle.isOn);
        }
    }
}
