/*
 * ScriptableObject that stores one Resources path per MusicTag and loads the MusicTrack at that
 * path on request. MusicSequencer.Play calls LoadTrack to get the track for a requested tag.
 */
using UnityEngine;
using Brameren;

public class MusicList : ScriptableObject
{
    public string splash;
    public string start;
    public string menus;
    public string menus2;
    public string store;
    public string prologue;
    public string prologue2;
    public string epilogue;
    public string highscore;
    public string gameOver;
    public string credits;
    public string vangame;
    public string vansniper;

    /// <summary>
    /// Resources.Load looks the path up under a Resources folder and returns null when no
    /// MusicTrack is there. A tag with no case also gives null, and MusicSequencer.Play turns null
    /// into its -1 "nothing to play" result.
    /// </summary>
    public MusicTrack LoadTrack(MusicTag tag)
    {
        switch (tag)
        {
            case MusicTag.Splash:
                return Resources.Load<MusicTrack>(this.splash);
            case MusicTag.Start:
                return Resources.Load<MusicTrack>(this.start);
            case MusicTag.Menus:
                return Resources.Load<MusicTrack>(this.menus);
            case MusicTag.Menus2:
                return Resources.Load<MusicTrack>(this.menus2);
            case MusicTag.Store:
                return Resources.Load<MusicTrack>(this.store);
            case MusicTag.Prologue:
                return Resources.Load<MusicTrack>(this.prologue);
            case MusicTag.Prologue2:
                return Resources.Load<MusicTrack>(this.prologue2);
            case MusicTag.Epilogue:
                return Resources.Load<MusicTrack>(this.epilogue);
            case MusicTag.Highscore:
                return Resources.Load<MusicTrack>(this.highscore);
            case MusicTag.GameOver:
                return Resources.Load<MusicTrack>(this.gameOver);
            case MusicTag.Credits:
                return Resources.Load<MusicTrack>(this.credits);
            case MusicTag.Vangame:
                return Resources.Load<MusicTrack>(this.vangame);
            case MusicTag.Vansniper:
                return Resources.Load<MusicTrack>(this.vansniper);
            // Tags added to MusicTag later fall through to here until they get a field and a case.
            default:
                return null;
        }
    }
}
