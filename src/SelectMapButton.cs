/*
 * A map list button that reports its map index to a callback when clicked. Initialise sets the
 * label, index and callback.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

class SelectMapButton : MonoBehaviour
{
    public Text label;

    int _mapIndex;
    Action<int> _callback;

    public void Initialise(int mapIndex, string text, Action<int> callback)
    {
        label.text = text;
        _mapIndex = mapIndex;
        _callback = callback;
    }

    public void OnClick()
    {
        // Clicking before Initialise logs the index instead of throwing.
        if (null != _callback)
        {
            _callback(_mapIndex);
        }
        else
        {
            Debug.LogFormat("SelectMapButton unitialised (index {0})", _mapIndex);
        }
    }

}
