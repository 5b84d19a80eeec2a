/*
 * Moves this object along straight segments between the points transforms over time seconds. Each
 * segment gets a share of the time proportional to its length. Start precomputes arrival times, Go
 * starts the motion and Update advances and interpolates. When time is reached, onDone fires and
 * motion stops; Reset rewinds the clock and fires onReset without restarting.
 */
using UnityEngine;
using UnityEngine.Events;


public class LinearSpline : MonoBehaviour {
    public Transform[] points;
    public float time = 70;
    public UnityEvent onReset;
    public UnityEvent onDone;
    float[] times;
    float dt;
    float distance;
    private bool running;

    /// <summary>
    /// times[i] is the arrival time at point i. With points 0, 3 and 10 units along a line and time
    /// 70, distances 3 and 10 give times 0, 21 and 70.
    /// </summary>
    void Start() {
        distance = 0;
        if (points != null) {
            times = new float[points.Length];
            for (int i = 1; i < times.Length; i++) {
                distance += Vector3.Distance(points[i - 1].position, points[i].position);
                times[i] = distance;
            }

            for (int i = 1; i < times.Length; i++) {
                times[i] = times[i] / distance * time;
            }
        }
    }

    public void Go()
    {
        this.running = true;
    }

    public void Reset()
    {
        this.dt = 0;
        if (onReset != null)
            onReset.Invoke();
    }

    // Update is called once per frame
    public void Update () {
        if (!running) return;
        if (points == null || points[0] == null) return;

        // Once dt reaches time it stops advancing, and running is cleared that frame so later
        // frames return early.
        bool done = dt >= time;
        if (!done) {
            dt += Time.deltaTime;
            if (dt >= time) {
                if (onDone != null)
                    onDone.Invoke();

                running = false;
            }
        }
        Vector3 pos = points[0].position;
        if (dt >= times[times.Length - 1]) {
            pos = points[points.Length - 1].position;
        } else {
            // Searches from the end for the last point already passed. At dt 35 this is segment 1
            // with s = 14 of 49, so the object sits 2/7 of the way from point 1 to point 2. A
            // zero-length segment holds its start.
            for (int i = times.Length - 2; i >= 0; i--) {
                if (dt > times[i]) {
                    Vector3 from = points[i].position;
                    Vector3 to = points[i + 1].position;
                    float t0 = times[i];
                    float t1 = times[i + 1];
                    float s = dt - t0;
                    float tt = t1 - t0;
                    if (tt == 0) {
                        pos = from;
                    } else {
                        float t = s / tt;
                        pos = Vector3.Lerp(from, to, t);
                    }
                    break;
                }
            }
        }
        transform.position = pos;
	}
}
