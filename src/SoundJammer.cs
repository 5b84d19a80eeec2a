/// <summary>
/// Keeps a live count in numJammers, adding one in Awake and removing one in OnDestroy.
/// </summary>
public class SoundJammer : PopupGadget
{
	static public int numJammers = 0;

	protected void Awake()
	{
		base.Awake();
		numJammers++;
	}

	protected void OnDestroy()
	{
		base.OnDestroy();
		numJammers--;
	}
}
