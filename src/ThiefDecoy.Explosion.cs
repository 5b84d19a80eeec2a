using UnityEngine;

public partial class ThiefDecoy
{
	/// <summary>
	/// Shows the blast and, on the script authority, lets the decoy's explosion area effect off at
	/// every living pawn within its radius.
	/// </summary>
	protected void TriggerExplosion()
	{
		if ( null != _explosion )
		{
			_explosion.SetActive( true );
		}

		int hash = AreaEffectName.GetHashCode();
		Constants.AreaEffectDef def;
		if ( null == gameController || !gameController.isScriptAuthority || !Constants.areaEffects.TryGetValue( hash, out def ) )
		{
			return;
		}

		Vector3 origin = ( null != _explodeRoot ) ? _explodeRoot.position : replicated.position;
		var reached = new System.Collections.Generic.List<Pawn>();
		foreach ( Pawn p in Pawn.all )
		{
			if ( p != this && null != p && p.isAlive && null != p.photonView && ( p.centerOfMassApprox - origin ).magnitude <= def.effectRadius )
			{
				reached.Add( p );
			}
		}
		for ( int i = 0; i < reached.Count; i++ )
		{
			reached[ i ].photonView.RPC( "rpcOnAreaEffectEnter", PhotonTargets.All, hash, origin, (byte)1 );
		}
	}
}
