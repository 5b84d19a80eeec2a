using UnityEngine.UI;

namespace DALBEVEL {
    /// <summary>
    /// Holds the tab label so code can set its text.
    /// </summary>
    public class TableTabButton : UnityEngine.MonoBehaviour {
        //-- Interface Wire-ups (should be Window-serialized)
        public Text Textfield;
    }
}
