/*
 * On enable, reads a bomb hash and an area effect hash from the agent's parameter block. It then
 * looks the bomb up in Constants.bombs, logging an error for each missing flag or unknown hash.
 */
using UnityEngine;
using Debug = Brameren.Debug;

public class TimeBombTrap : GameAgent
{
	// internal
	
	internal Constants.BombDef def;
	
	internal int bombHash;

	internal int areaEffectHash;
	
	// methods
	
	protected unsafe void OnEnable()
	{	
		if(agentParam == null)
		{
			Debug.LogError("OnEnable: no agent param");
		}
		
		if((*agentParam & 32) == 0)
		{
			Debug.LogErrorf("OnEnable: no bomb hash param");
		}
		
		if((*agentParam & 16) == 0)
		{
			Debug.LogErrorf("OnEnable: no area effect hash param");
		}
		
		// The bomb hash sits 20 bytes into the block, and the area effect hash sits 16 bytes in.
		bombHash = *(int*)((byte*)agentParam + 20);
		
		areaEffectHash = *(int*)((byte*)agentParam + 16);
		
		if(!Constants.bombs.TryGetValue(bombHash, out def))
		{
			Debug.LogErrorf("OnEnable: bad bomb hash: [{0}]", bombHash);
		}
	}
}
