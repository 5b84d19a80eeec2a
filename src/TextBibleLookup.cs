/*
 * Fills a Text component with a string looked up by volume and key from the shared TextBible,
 * optionally uppercased. Start waits until TextBible exists and has started, sets the text once,
 * then registers so later changes can call UpdateText again, and OnDestroy unregisters.
 */
using UnityEngine;
using UnityEngine.UI; // Required for the Text component.
using System.Collections;

/// <summary>
/// Looks up a value and sets the given text component.
/// </summary>
public class TextBibleLookup : MonoBehaviour, ITextBibleChangeAware
{
    public string volume;
    public string key;
    public Text textRef;

    public bool forceUppercase;

    void OnDestroy()
    {
        if (TextBible.instance != null)
        {
            TextBible.instance.UnregisterLookup(this);
        }
    }

    IEnumerator Start()
    {
        if (null == textRef)
        {
            Debug.LogErrorFormat(this, "No textRef specified for '{0}'", name);
            yield break;
        }

        // Polls once per frame, because UpdateText assumes the instance is ready.
        while (TextBible.instance == null || !TextBible.instance.started)
        {
            yield return null;
        }

        UpdateText();
        TextBible.instance.RegisterLookup(this);
    }

    public void UpdateText()
    {
        string text = TextBible.instance.GetText(volume, key);
        if (forceUppercase)
        {
            text = text.ToUpperInvariant();
        }
        textRef.text = text;
    }
}
