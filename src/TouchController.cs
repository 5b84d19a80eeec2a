/*
 * UpdateTouches, called once per frame, copies this frame's touches into a TouchState. It uses a
 * bitmask of finger IDs, so a finger is reported after Began only while its bit is set. It then
 * hands each collected index to touchable.HandleTouch and swaps the current and previous buffers
 * so the last frame's touches stay available.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public static class TouchController
{
    public static void UpdateTouches(this Touchable touchable, TouchState state)
    {
        state.count = 0;

        for (int i = 0, n = Input.touchCount; i < n; ++i)
        {
            Touch t = Input.GetTouch(i);

            switch (t.phase)
            {
                case TouchPhase.Began:
                    {
                        // A Began for a finger already in the mask is ignored.
                        if ((state.mask & (1 << t.fingerId)) == 0)
                        {
                            // C# masks int shift counts to five bits, so this matches the unmasked
                            // test above: finger 33 uses bit 1.
                            state.mask |= 1 << (t.fingerId & 31);

                            // A touch that starts over a UI element is not added.
                            if (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject(t.fingerId))
                            {
                                state.AddTouch(new TouchInfo()
                                {
                                    fingerId = t.fingerId,
                                    phase = t.phase,
                                    position = t.position
                                });
                            }
                        }
                    }
                    break;
                case TouchPhase.Moved:
                case TouchPhase.Stationary:
                    {
                        if ((state.mask & (1 << t.fingerId)) != 0)
                        {
                            state.AddTouch(new TouchInfo()
                            {
                                fingerId = t.fingerId,
                                phase = t.phase,
                                position = t.position
                            });
                        }
                    }
                    break;
                case TouchPhase.Ended:
                case TouchPhase.Canceled:
                    {
                        if ((state.mask & (1 << t.fingerId)) != 0)
                        {
                            // Clearing the bit lets the same finger ID start a new touch later.
                            state.mask &= ~(1 << (t.fingerId & 31));
                            state.AddTouch(new TouchInfo()
                            {
                                fingerId = t.fingerId,
                                phase = t.phase,
                                position = t.position
                            });
                        }
                    }
                    break;
            }
        }

        // Only the touches stored this frame are handled, at most the buffer length of two.
        for (int i = 0, n = state.count; i < n; ++i)
        {
            touchable.HandleTouch(state, i);
        }

        // Swap current and previous buffers
        TouchInfo[] t2 = state.current;
        state.current = state.previous;
        state.previous = t2;
    }
}

public class TouchState
{
    public int mask;
    public int count;
    public TouchInfo[] current;
    public TouchInfo[] previous;

    public TouchState()
    {
        current = new TouchInfo[2];
        previous = new TouchInfo[2];
    }

    public void AddTouch(TouchInfo i)
    {
        // Touches beyond the buffer length are dropped.
        if (count < current.Length)
            current[count++] = i;
    }
}
