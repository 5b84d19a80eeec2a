/*
 * A title choice button: Setup shows the title's style and quality and stores a slot, which the
 * button passes to a callback when clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class SelectTitleButton : MonoBehaviour {

    public Text _description;

    int _slot;
    System.Action<int> _onClick;

    public void Setup(int slot, Constants.Title title, System.Action<int> onClick)
    {
        _description.text = string.Format("{0} ({1})", title.style, title.quality);
        _slot = slot;
        _onClick = onClick;
    }

    public void OnClick()
    {
        // Clicks before Setup are ignored.
        if (null != _onClick)
        {
            _onClick(_slot);
        }
    }
}
