/*
 * A networked decoy pawn that reads its health, lifetime, quality and mask id from Photon
 * instantiation data, then shows that mask and a token tinted by quality. Health falling to zero
 * makes it explode as a scored shot, which credits the snipers. When its timer runs out, the
 * owning client tells all clients to explode it unscored. In both cases only the owner despawns
 * it, after a delay.
 */
using UnityEngine;

public partial class ThiefDecoy : Pawn
{
	public static readonly int kHitID = Animator.StringToHash("hit");

	private const string AreaEffectName = "DecoyExplosion";

	#region Inspector
	public MeshRenderer _bodyRenderer;

	public Transform _maskRoot;
	public MeshFilter _maskFilter;
	public MeshRenderer _maskRenderer;

	public GameObject _tokenRoot;
	public MeshRenderer _tokenRenderer;

	public Rigidbody _rigidBody;
	public Transform _explodeRoot;

	public Animator _animator;

	public GameObject _explosion;

	public float _explodeDespawnDelay = 1f;

	public float _damageScale = 0.1f;

	public int _despawnDamage = 100;

	public Color _bronzeQuality = new Color( 0.73333333333f, 0.40392156863f, 0.21568627451f, 1.0f );
	public Color _silverQuality = new Color( 0.8980392156863f, 0.8980392156863f, 0.8980392156863f, 1.0f );
	public Color _goldQuality = new Color( 0.9882352941176f, 0.9137254901961f, 0.4862745098039f, 1.0f );
	#endregion

	#region Private/Protected
	private MaterialPropertyBlock _bodyProperties = null;
	private MaterialPropertyBlock _maskProperties = null;
	private MaterialPropertyBlock _tokenProperties = null;

	private float _timeToRelease = 10f;
	private Constants.CommodityQuality _quality;
	#endregion

	protected void Awake()
	{
		base.Awake();

		_bodyProperties = new MaterialPropertyBlock();
		_maskProperties = new MaterialPropertyBlock();
		_tokenProperties = new MaterialPropertyBlock();

		_rigidBody.isKinematic = true;

		if ( null != gameController )
		{
			// The height difference is dropped so the decoy turns only around the vertical axis to
			// face the sniper spawn.
			Vector3 direction = ( gameController.sniperSpawnPoint.position - replicated.position );
			direction.y = 0f;
		
			replicated.rotation = Quaternion.LookRotation( direction );
		}

		if ( photonView.instantiationData != null )
		{
			// Expected data layout: [0] int health, [1] float lifetime in seconds, [2] int
			// quality, [3] mask id string.
			health          = (int)photonView.instantiationData[0];
			maxHealth       = health;
			_timeToRelease  = (float)photonView.instantiationData[1];
			_quality        = (Constants.CommodityQuality)( (int)photonView.instantiationData[2] );

			string mask_id = (string)photonView.instantiationData[3];
			Constants.ThiefMask mask = Constants.FindMask( mask_id );

			MaskAsset asset = gameController.FetchMaskAsset( mask.asset );
			_maskFilter.mesh = asset._mesh;

			_maskProperties.SetTexture( "_MainTex", asset._texture );
			_maskRenderer.SetPropertyBlock( _maskProperties );

			#region Conceal Head
			Vector4 concealment = Vector4.zero;
			// A z value of 1 in the concealment vector hides the body's head when the mask asset
			// does not show it.
			concealment.z = asset._showHead ? 0f : 1f;

			_bodyProperties.SetVector( "_ConcealmentMask", concealment );
			_bodyRenderer.SetPropertyBlock( _bodyProperties );
			#endregion

			Vector4 tintColor;
			switch ( _quality )
			{
			case Constants.CommodityQuality.Bronze:
				tintColor = _bronzeQuality;
				break;
			case Constants.CommodityQuality.Silver:
				tintColor = _silverQuality;
				break;
			case Constants.CommodityQuality.Gold:
			// Any quality not listed above also gets the gold tint.
			default:
				tintColor = _goldQuality;
				break;
			}
			_tokenProperties.SetVector( "_TintColour", tintColor );
			_tokenRenderer.SetPropertyBlock( _tokenProperties );
		}
	}

	protected override void OnHealthChange( DamageType type, int damage, Vector4 effect, int newHealth, short anim, short cookie )
	{
		base.OnHealthChange( type, damage, effect, newHealth, anim, cookie );
	
		// A negative cookie marks the change as a destruction, which skips the scored explosion
		// below.
		bool wasDestroyed = cookie < 0;
	
		if ( newHealth != 0 )
		{
			// The hit animation plays only while the decoy still has health left.
			_animator.SetTrigger( kHitID );
		}

		if ( !wasDestroyed && 0 == newHealth )
		{
			Explode( true );
		}
	}

	protected void LateUpdate()
	{
		// As this doesn't receive network updates,
		//  adjust the speed manually per frame.
		speed = _rigidBody.velocity.magnitude;

		base.LateUpdate();

		// The timer stops once it passes zero, so the RPC is sent once. For example, with 0.01
		// left and a 0.016 frame it becomes -0.006, the RPC fires, and later frames skip this
		// block.
		if ( 0f < _timeToRelease )
		{
			_timeToRelease -= Time.deltaTime;

			if ( 0f >= _timeToRelease && isLocal )
			{
				photonView.RPC( "rpcExpire", PhotonTargets.All );
			}
		}
	}

	[PunRPC]
	protected void rpcExpire()
	{
		Explode( false );
	}

	protected void Explode( bool scored )
	{
		#region Synced
		if ( null != _bodyRenderer )
		{
			_bodyRenderer.enabled = false;
		}

		if ( null != _maskRenderer )
		{
			_maskRenderer.enabled = false;
		}
		if ( null != _tokenRoot )
		{
			_tokenRoot.SetActive( false );
		}
		#endregion

		TriggerExplosion();

		if ( isLocal )
		{
			// Only the owner despawns the decoy, and the delay leaves time for the explosion to
			// play.
			Invoke( "DespawnSelf", _explodeDespawnDelay );
		}

		if ( scored )
		{
			if ( null != gameController.localSniper )
			{
				gameController.localSniper.gamePlayer.decoysShotDown++;
			}

			if ( null != gameController.sniper )
			{
				gameController.sniper.OnDecoyDestroyed( _quality );
			}
		}
	}

	public override Transform GetAITarget()
	{
		// AI aims at the token instead of the pawn's root.
		return _tokenRoot.transform;
	}
}
