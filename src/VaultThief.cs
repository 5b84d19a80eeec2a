using UnityEngine;

/// <summary>
/// The thief standing in the front end's vault: it strikes the pose each screen asks for, reacts
/// to the gacha, and wears the player's mask or one being tried on.
/// </summary>
public class VaultThief : MonoBehaviour, DALBEVEL.IVaultThief
{
	static readonly int kPoseID = Animator.StringToHash("Pose");
	static readonly int kGachaID = Animator.StringToHash("Gacha");
	static readonly int kGachaReactID = Animator.StringToHash("GachaReact");
	static readonly int kConcealmentMaskID = Shader.PropertyToID("_ConcealmentMask");

	const int kPoseIdle = 0;
	const int kPoseMaskCollection = 1;
	const int kPoseProfile = 2;

	public Animator animator;
	public Transform maskAttachment;
	public Renderer bodyRenderer;

	private MaterialPropertyBlock _bodyProperties;
	private string _wornMaskID;

	protected void Start()
	{
		ResetMask();
	}

	public void PoseForMaskCollection() { animator.SetInteger(kPoseID, kPoseMaskCollection); }

	public void PoseForProfile() { animator.SetInteger(kPoseID, kPoseProfile); }

	public void ReturnToIdle() { animator.SetInteger(kPoseID, kPoseIdle); }

	public void BeginGacha() { animator.SetBool(kGachaID, true); }

	public void ReactToGacha() { animator.SetTrigger(kGachaReactID); }

	public void EndGacha() { animator.SetBool(kGachaID, false); }

	/// <summary>
	/// Puts the player's own mask back on.
	/// </summary>
	public void ResetMask()
	{
		PlayerProfile profile = PlayerProfile.instance;
		if (profile != null && profile.mask != null)
		{
			TryOnMask(profile.mask.commodity as Constants.ThiefMask);
		}
	}

	public void TryOnMask(Constants.ThiefMask mask)
	{
		if (mask == null || mask.productID == _wornMaskID || maskAttachment == null)
		{
			return;
		}
		MaskAsset asset = Resources.Load(mask.asset) as MaskAsset;
		if (asset == null)
		{
			return;
		}
		_wornMaskID = mask.productID;

		for (int i = maskAttachment.childCount - 1; i >= 0; --i)
		{
			Destroy(maskAttachment.GetChild(i).gameObject);
		}

		GameObject maskObject = new GameObject(mask.productID);
		maskObject.AddComponent<MeshFilter>().mesh = asset._mesh;
		MeshRenderer render = maskObject.AddComponent<MeshRenderer>();
		Material material = new Material(asset._baseMaterial);
		material.mainTexture = asset._texture;
		render.material = material;
		maskObject.transform.SetParent(maskAttachment, false);
		maskObject.layer = maskAttachment.gameObject.layer;

		if (bodyRenderer != null)
		{
			if (_bodyProperties == null)
			{
				_bodyProperties = new MaterialPropertyBlock();
			}
			// z tells the body shader to hide the head under a mask that covers it.
			_bodyProperties.SetVector(kConcealmentMaskID, new Vector4(0f, 0f, asset._showHead ? 0f : 1f, 0f));
			bodyRenderer.SetPropertyBlock(_bodyProperties);
		}
	}
}
