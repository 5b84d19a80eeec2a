using UnityEngine;

/// <summary>
/// Picks an index at random by weight; a picked index has its chance cut for the next draws, so
/// the same choice rarely comes up twice in a row, and it grows back by one draw's share each time
/// another index is picked.
/// </summary>
[System.Serializable]
public class WeightedDecayRandom
{
    private const float kDecay = 0.25f;

    public float[] weights = new float[0];

    [System.NonSerialized]
    private float[] _current;

    public void SetDefaultWeights(int count)
    {
        weights = new float[count];
        for (int i = 0; i < count; i++)
        {
            weights[i] = 1f;
        }
        _current = null;
    }

    public int Draw()
    {
        if (_current == null || _current.Length != weights.Length)
        {
            _current = (float[])weights.Clone();
        }

        float total = 0f;
        for (int i = 0; i < _current.Length; i++)
        {
            total += _current[i];
        }

        // With every weight spent, the last index is the answer.
        int pick = _current.Length - 1;
        float r = Random.value * total;
        for (int i = 0; i < _current.Length; i++)
        {
            if (r < _current[i])
            {
                pick = i;
                break;
            }
            r -= _current[i];
        }

        for (int i = 0; i < _current.Length; i++)
        {
            _current[i] = (i == pick) ? weights[i] * kDecay : Mathf.Min(weights[i], _current[i] + weights[i] * kDecay);
        }
        return pick;
    }
}
