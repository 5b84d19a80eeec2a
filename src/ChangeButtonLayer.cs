/*
 * Brings a hovered UI element in front of its siblings so it draws over them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ChangeButtonLayer : MonoBehaviour, IPointerEnterHandler
{
        #region IPointerEnterHandler implementation

        public void OnPointerEnter (PointerEventData eventData)
        {
            // The LayoutGroup orders children by sibling index, so it is disabled before
            // reordering. The loop leaves this transform last: A,B,C hovered on B ends as A,C,B.
            var layoutGroup = transform.parent.GetComponent<LayoutGroup> ();
            if (layoutGroup != null)
                layoutGroup.enabled = false;
            int countLayer = 0;
            for (int i = 0; i < transform.parent.childCount; ++i) {
                var tr = transform.parent.GetChild (i);
                if (tr != transform)
                    tr.SetSiblingIndex (countLayer++);
                transform.SetSiblingIndex (countLayer);
            }
        }

        #endregion
}
