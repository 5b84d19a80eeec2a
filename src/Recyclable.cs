/*
 * Returns its object to the pool when a countdown runs out, counting from the area effect's
 * duration if one is set or from lifeTime otherwise.
 */
using UnityEngine;
using Brameren;

public class Recyclable : GameAgent
{
	public AreaEffect areaEffect;
	public float lifeTime;
	private float _lifeTimer;
	public bool autoRecycle;
	private bool _recycled;

	public Recyclable()
    {
    }
    
    protected void OnEnable()
    {
		_lifeTimer = ((areaEffect != null) ? areaEffect.def.duration : lifeTime);
		// Reset on each enable because pooled objects are reused.
		_recycled = false;
    }
    
    protected void Update()
    {
        if (autoRecycle)
        {
            if ((_lifeTimer -= Time.deltaTime) <= 0.0f)
            {
                Recycle();
            }
        }
    }
    
    public void Recycle()
    {
        // Guards against returning the same object to the pool twice.
        if (!_recycled)
        {
            _recycled = true;
            ObjectPoolAux.DestroyPooled(gameController, gameObject);
        }
    }
}
