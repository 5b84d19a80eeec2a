using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A cooldown entry: the object in what is ignored by a trigger until time runs down to zero.
/// </summary>
public struct GameTriggerPauseThief
{
	public float time;

	public UnityEngine.Object what;
	
	/// <summary>
	/// Updates the list.
	/// </summary>
	/// <param name='list'>
	/// List.
	/// </param>
	/// <param name="dt">
	/// The delta time.
	/// </param>
	public static void Update(List<GameTriggerPauseThief> list, float dt)
	{
		// Walks backwards so RemoveAt does not skip the next entry; entries whose time reaches
		// zero or below are dropped.
		for (int i = list.Count - 1; 0 <= i; i--)
		{
			GameTriggerPauseThief p = list[i];
			if (0 < (p.time -= dt))
			{
				// The struct is a copy, so the reduced time must be written back into the list.
				list[i] = p;
			}
			else
			{
				list.RemoveAt(i);
			}
		}
	}

	/// <summary>
	/// Contains the specified list and what.
	/// </summary>
	/// <param name='list'>
	/// List.
	/// </param>
	/// <param name='what'>
	/// What.
	/// </param>
	public static bool Contains(List<GameTriggerPauseThief> list, Thief what)
	{
		for (int i = 0, n = list.Count; i < n; i++)
		{
			if (list[i].what == what)
			{
				return true;
			}
		}
		return false;
	}
}
