/*
 * Asks the shared AudioController to play this component's music tag, either with the configured
 * cue on enable when cueOnAwake is set, or with a cue chosen by name.
 */
using UnityEngine;

public class MusicOnCue : MonoBehaviour
{

    public MusicTag musicTag;
    public MusicCue cue;
    public bool cueOnAwake;

    protected void OnEnable()
    {
        if( cueOnAwake ) CueMusic();
    }

    public void CueMusic()
    {
        AudioController.FindOrLoad().PlayMusic( musicTag, cue, false );
    }

    public void CueMusicString(string name)
    {
        // Only exactly "Intro" or "intro" picks the intro; any other name, null included, plays
        // the outro.
        if (name == "Intro" || name == "intro")
            AudioController.FindOrLoad().PlayMusic(musicTag, MusicCue.Intro, false);
        else
            AudioController.FindOrLoad().PlayMusic(musicTag, MusicCue.Outro, false);
    }

}
