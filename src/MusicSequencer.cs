/*
 * Schedules music on the audio DSP clock through a queue of MusicRequest entries that the caller
 * owns. Play works out a start time for an intro or outro and appends it, replacing the last
 * pending non-outro entry. Update must be called only while the queue is non-empty: about a second
 * ahead, it gives the head entry to the next pooled AudioSource, ends the previous source at that
 * time, and then drops the entry or rewrites it to repeat the track's loop. Stop ends every
 * started source 0.2 s later and empties the queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Brameren;

public static class MusicSequencer
{
    /// <summary>
    /// DSP time at which the last outro handed to a source ends; Play never schedules a start
    /// before it.
    /// </summary>
    private static double lastOutroEnd;

    /// <summary>
    /// Sources handed a clip by Update since the last Stop.
    /// </summary>
    private static readonly List<AudioSource> startedSources = new List<AudioSource>();

    /// <summary>
    /// Returns the seconds from now until the new request starts, or -1 when the tag has no track
    /// or the cue has no clip. With query true it works out the same time but leaves reqs
    /// unchanged.
    /// </summary>
    public static float Play(List<MusicRequest> reqs, MusicRequest playing, MusicList musicList, MusicTag tag, MusicCue cue, bool query = false)
    {
        MusicTrack track = musicList.LoadTrack(tag);
        if (track == null)
        {
            return -1;
        }

        // GetWaveformForCue returns an empty waveform for cues other than Intro and Outro, so the
        // clip check below also rejects them.
        MusicWaveform waveform = track.GetWaveformForCue(cue);
        if (waveform.clip == null)
        {
            return -1;
        }

        double now = AudioSettings.dspTime;
        double ss;

        if (reqs.Count > 0)
        {
            var lastReq = reqs[reqs.Count - 1];

            if (lastReq.cue == MusicCue.Outro)
            {
                // After a pending outro, the new request starts when that outro's clip ends, and
                // the outro stays queued.
                ss = lastReq.schedTime + lastReq.waveform.clip.length;
            }
            else
            {
                if (playing.source != null)
                {
                    if (playing.waveform.segments > 0)
                    {
                        // Snaps to the next segment boundary of the playing clip. For example, a
                        // 12 s clip with 4 segments gives sl 3; with 7 s left, fr/sl is 2.33,
                        // floored to 2, so rr is 6 and the start is 6 s before the clip end, 1 s
                        // from now.
                        double sl = (double)playing.waveform.clip.length / playing.waveform.segments;
                        double fr = playing.schedTime + playing.waveform.clip.length - now;
                        double rr = sl * Math.Floor(fr / sl);
                        ss = playing.schedTime + playing.waveform.clip.length - rr;
                    }
                    else
                    {
                        // Without segments, the switch happens 0.1 s ahead.
                        ss = now + 0.1;
                    }
                }
                else
                {
                    // When nothing is playing yet, the new request takes over the start time of
                    // the request it replaces.
                    ss = lastReq.schedTime;
                }

                if (!query)
                {
                    // The last pending non-outro request is replaced, not queued behind.
                    reqs.RemoveAt(reqs.Count - 1);
                }
            }
        }
        else
        {
            // With an empty queue the start is put 0.1 s in the future.
            ss = now + 0.1;
        }

        // Keeps new music from overlapping an outro already scheduled on a source.
        if (ss < lastOutroEnd)
        {
            ss = lastOutroEnd;
        }

        if (!query)
        {
            reqs.Add(new MusicRequest
            {
                schedTime = ss,
                track = track,
                waveform = waveform,
                tag = tag,
                cue = cue
            });
        }

        return (float)(ss - now);
    }

    /// <summary>
    /// Sources keep playing until the scheduled end time, 0.2 s from now; both lists are then
    /// forgotten.
    /// </summary>
    public static void Stop(List<MusicRequest> reqs)
    {
        double now = AudioSettings.dspTime;
        double then = now + 0.2;

        for (int i = 0, reqCount = reqs.Count; i < reqCount; ++i)
        {
            var req = reqs[i];
            if (req.source != null)
            {
                reqs[i].source.SetScheduledEndTime(then);
            }
        }

        for (int i = 0, srcCount = startedSources.Count; i < srcCount; ++i)
        {
            if (startedSources[i] != null)
            {
                startedSources[i].SetScheduledEndTime(then);
            }
        }
        startedSources.Clear();

        reqs.Clear();
    }

    public static void Update(List<MusicRequest> reqs, ref MusicRequest playing, List<AudioSource> sources, float volume)
    {
        // Throws if reqs is empty, so callers must check Count first.
        var req = reqs[0];

        double now = AudioSettings.dspTime;

        // Acts once the start is less than a second away, so PlayScheduled gets it in advance;
        // until then it only keeps the playing source's volume in step with the volume argument.
        if (now + 1 > req.schedTime)
        {
            // Rotates the pool by moving the head source to the back, so the next request uses a
            // different source and the two clips can meet at one sample time.
            var src = sources[0];
            sources.RemoveAt(0);
            sources.Add(src);

            src.volume = req.track.volume * volume;
            src.clip = req.waveform.clip;
            src.PlayScheduled(req.schedTime);
            if (!startedSources.Contains(src))
            {
                startedSources.Add(src);
            }

            if (playing.source != null)
            {
                // Cuts the previous source exactly where the new clip starts, so the hand-off has
                // no gap.
                playing.source.SetScheduledEndTime(req.schedTime);
            }

            if (req.cue != MusicCue.Outro)
            {
                playing = req;
                playing.source = src;
            }
            else
            {
                // After an outro nothing counts as playing, so Play does not snap to that outro's
                // segments.
                playing = default(MusicRequest);
            }

            if (reqs.Count > 1)
            {
                // With another request waiting, this clip ends where that one starts.
                src.SetScheduledEndTime(reqs[1].schedTime);
            }
            else
            {
                // req is a copy, so the shifted time is kept only where it is written back below.
                req.schedTime += req.waveform.clip.length;

                if (req.cue == MusicCue.Outro)
                {
                    lastOutroEnd = req.schedTime;
                }

                src.SetScheduledEndTime(req.schedTime);
            }

            if ((reqs.Count > 1) || (req.cue == MusicCue.Outro))
            {
                reqs.RemoveAt(0);
            }
            else
            {
                // A lone non-outro entry becomes the track's loop, starting where this clip ends,
                // so the next Update chains it again; for example, an 8 s intro at t gives a loop
                // at t+8.
                req.waveform = req.track.loop;
                reqs[0] = req;
            }
        }
        else if (playing.source != null)
        {
            // Applies volume changes while nothing new is due.
            playing.source.volume = playing.track.volume * volume;
        }
    }
}
