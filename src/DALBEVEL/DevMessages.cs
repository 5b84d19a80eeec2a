/*
 * Shows text messages on a canvas that starts hidden: AddMessage clones a template label under the
 * text root, and visible toggles the whole canvas.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DALBEVEL
{
  public class DevMessages : MonoBehaviour
  {
    public Canvas _uiCanvas;
    public Text _labelTemplate;
    public Transform _textRoot;

    protected void Start()
    {
      visible = false;
    }

    public bool visible
    {
      get {
        return _uiCanvas.gameObject.activeInHierarchy; }
      set { _uiCanvas.gameObject.SetActive(value); }
    }

    public Text AddMessage(string text)
    {
      var lbl = Instantiate(_labelTemplate);
      lbl.text = text;
      lbl.gameObject.SetActive(true);
      // With false, the clone keeps its local layout rather than its world position.
      lbl.transform.SetParent(_textRoot, false);
      return lbl;
    }
  }
}
