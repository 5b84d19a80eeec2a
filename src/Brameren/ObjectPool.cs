using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Brameren {
	public static class ObjectPoolAux {
		public static void StartPool(this ObjectPool pool) {
			pool.lively = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
			pool.sleepers = new Dictionary<UnityEngine.Object, Stack<WeakReference>>();
			pool.reapers = new List<ObjectReaper>();
		}

		public static void UpdatePool(this ObjectPool pool) {
			for(int i = pool.reapers.Count - 1; i >= 0; i--) {
				var timed = pool.reapers[i];
				// Counts down by frame time and writes the copy back, because the list holds
				// structs.
				if((timed.timer -= Time.deltaTime) > 0) {
					pool.reapers[i] = timed; // Update the struct
				} else {
					// Removing before reaping, walking backwards, keeps the remaining indices
					// valid.
					pool.reapers.RemoveAt(i);
					Reap(pool, timed.instance);
				}
			}
		}

		/// <summary>
		/// Releases every pending timed object at once, whatever its remaining time.
		/// </summary>
		public static void ClearPool(this ObjectPool pool) {
			foreach(ObjectReaper timed in pool.reapers) {
				Reap(pool, timed.instance);
			}
			pool.reapers.Clear();
		}

		static void Reap(ObjectPool pool, UnityEngine.Object o) {
			// Picks the GameObject overload so it is deactivated and unparented before sleeping.
			if(o is UnityEngine.GameObject) {
				DestroyPooled(pool, (UnityEngine.GameObject)o);
			} else {
				DestroyPooled(pool, o);
			}
		}

		// -------------------- GameObject Versions ------------------

		public static GameObject InstantiatePooled(this ObjectPool pool, UnityEngine.Object prefab, Vector3 position, Quaternion rotation) {
			Stack<WeakReference> sleepers;
			GameObject o = null;
			// First try to find a sleeper that we can use
			if(pool != null && prefab != null && pool.sleepers.TryGetValue(prefab, out sleepers)) {
				if(sleepers != null && sleepers.Count > 0) {
					// Sleepers are weak references, so a collected instance yields null and falls
					// through to a fresh Instantiate.
					WeakReference wr = sleepers.Pop();
					if(wr != null) {
						o = wr.Target as GameObject;
						if(o != null) {
							o.transform.position = position;
							o.transform.rotation = rotation;
							o.SetActive(true);
						}
					}
				}
			}

			// In the case where the above didn't work, we instantiate it conventionally
			if(o == null) {
				// The cast throws if the prefab is not a GameObject.
				o = (GameObject)UnityEngine.Object.Instantiate(prefab, position, rotation);
			}

			// Mark the object as alive in the pool
			if(o != null) {
				// Add throws if the same instance is already marked alive.
				pool.lively.Add(o, prefab);
			}

			return o;
		}

		/// <summary>
		/// The instance is handed out now and returned to the pool after lifeTime seconds by
		/// UpdatePool.
		/// </summary>
		public static GameObject InstantiatePooled(this ObjectPool pool, UnityEngine.Object prefab, Vector3 position, Quaternion rotation, float lifeTime) {
			GameObject o = InstantiatePooled(pool, prefab, position, rotation);
			DestroyPooled(pool, o, lifeTime);
			return o;
		}
		// ------------------ Strongly Types Versions ---------------

		public static T InstantiatePooled<T>(this ObjectPool pool, UnityEngine.Object prefab) where T : UnityEngine.Object{
			Stack<WeakReference> sleepers;
			T o = null;
			// First try to find a sleeper that we can use
			if(pool != null && prefab != null && pool.sleepers.TryGetValue(prefab, out sleepers)) {
				if(sleepers != null && sleepers.Count > 0) {
					WeakReference wr = sleepers.Pop();
					if(wr != null) {
						o = wr.Target as T;
					}
				}
			}

			// In the case where the above didn't work, we instantiate it conventionally
			if(o == null) {
				o = (T)UnityEngine.Object.Instantiate(prefab);
			}

			// Mark the object as alive in the pool
			if(o != null) {
				pool.lively.Add(o, prefab);
			}

			return o;
		}

		public static T InstantiatePooled<T>(this ObjectPool pool, UnityEngine.Object prefab, float lifeTime) where T : UnityEngine.Object{
			T o = InstantiatePooled<T>(pool, prefab);
			DestroyPooled(pool, o, lifeTime);
			return o;
		}

		// ------------------ Generic Destroyers --------------------

		public static void DestroyPooled(this ObjectPool pool, GameObject o) {
			UnityEngine.Object prefab;

			// Objects not taken from this pool, or already asleep, are ignored.
			if(o != null && pool.lively.TryGetValue(o, out prefab)) {

				// Disable to prevent interactions with the world outside the pool.
				o.SetActive(false);

				// Prevents scale mutations of the prefab
				o.transform.SetParent(null, false);

				PutToSleep(pool, prefab, o);
			}
		}

		/// <summary>
		/// Non-GameObject instances are not deactivated; only a MonoBehaviour is unparented.
		/// </summary>
		public static void DestroyPooled(this ObjectPool pool, UnityEngine.Object o) {
			UnityEngine.Object prefab;

			if(o != null && pool.lively.TryGetValue(o, out prefab)) {

				MonoBehaviour behaviour = o as MonoBehaviour;

				if(behaviour != null) {

					// Prevents scale mutations of the prefab, this might not be enough to prevent
					//  scale changes inside awake scripts
					behaviour.transform.SetParent(null, false);
				}

				PutToSleep(pool, pool.lively[o], o);
			}
		}

		static void PutToSleep(ObjectPool pool, UnityEngine.Object prefab, UnityEngine.Object o) {
			pool.lively.Remove(o);

			Stack<WeakReference> sleepers;
			// Keep the object in our pool
			if(!pool.sleepers.TryGetValue(prefab, out sleepers)) {
				// Each prefab gets its own stack the first time one of its instances sleeps.
				pool.sleepers.Add(prefab, sleepers = new Stack<WeakReference>());
			}
			sleepers.Push(new WeakReference(o));
		}

		public static void DestroyPooled(this ObjectPool pool, UnityEngine.Object o, float time) {
			if(o != null) {
				// Expiry is handled in UpdatePool, so nothing happens until it runs each frame.
				pool.reapers.Add(new ObjectReaper {
					timer = time,
					instance = o
				});
			}
		}

		/// <summary>
		/// Creates and immediately sleeps count instances so later requests reuse them.
		/// </summary>
		public static void WarmPool<T>(this ObjectPool pool, UnityEngine.Object prefab,int count) where T:UnityEngine.Object {
			for(int n=0;n<count;n++) {
				T instance = InstantiatePooled<T>(pool, prefab);
				Reap(pool, instance);
			}
		}
	}

	public static class PRandom {
		/// <summary>
		/// About 1/2^31, mapping a full int to roughly -1..1.
		/// </summary>
		public const float denominator = 4.656613E-10f;
		
		public static int Next(ref int seed, int salt = 0) {
			// Unchecked integer overflow wraps, so the seed cycles through the whole int range.
			return seed = (seed + 35757 ^ salt) * 31313;
		}
		
		public static float PlusMinusOne(ref int seed, int salt = 0) {
			return Next(ref seed, salt) * PRandom.denominator;
		}
		
		public static float ZeroToOne(ref int seed, int salt = 0) {
			return (PlusMinusOne(ref seed, salt) + 1f) * 0.5f;
		}
		
		public static float FloatRange(float min, float max, ref int seed, int salt = 0) {
			return ZeroToOne(ref seed, salt) * (max - min) + min;
		}
		
		public static int IntRange(int min, int max, ref int seed, int salt = 0) {
			// max is exclusive; a range of one or fewer values returns min, and the clamp guards
			// against rounding to max.
			return (min >= max - 1) ? min : Mathf.Clamp(Mathf.FloorToInt(ZeroToOne(ref seed, salt) * (max - min)) + min, min, max - 1);
		}
	}
}

namespace Brameren {
	/// <summary>
	/// What ObjectPoolAux keeps for a pool owner: each live instance with its prefab, the sleeping
	/// instances of each prefab, and the instances due to go back to sleep.
	/// </summary>
	public interface ObjectPool {
		Dictionary<UnityEngine.Object, UnityEngine.Object> lively { get; set; }
		Dictionary<UnityEngine.Object, Stack<WeakReference>> sleepers { get; set; }
		List<ObjectReaper> reapers { get; set; }
	}

	/// <summary>
	/// An instance that goes back to sleep when its timer (seconds) runs out.
	/// </summary>
	public struct ObjectReaper {
		public float timer;
		public UnityEngine.Object instance;
	}
}
