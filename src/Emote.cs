using Brameren;
using UnityEngine;
using UI = UnityEngine.UI;
#if BRAMEREN
using ND;
using Photon;
using ExitGames.Client.Photon;
using Scripts;
using Scripts.Jalmetro;
using Vallara;
#endif

public class Emote : GameAgent, Signals
{
	public short netID { get; private set; }

	public UI.Image image;
	public Animator animator;

	float _showTime;
	bool _showing;
	bool _online;

	public static void Show(int index)
	{
		Show(GamePlayer.FindLocalPlayer(), index);
	}
	
	public static void Show(GamePlayer p, int index)
	{
		if (p != null) {
			short netId = GetNetID(p);
			if (netId >= 0 && GameController.instance != null) {
				GameController.instance.Signal(GameSignal.Emote, (index << 16) | netId);
			}
		}
	}

	public void OnSignal(int data)
	{
		var emoteSprites = GameController.assets.emoteSprites;
		int index = data & 0xFF;
		if (index < 0 || index >= emoteSprites.Length) {
			index = 0;
		}
		image.sprite = emoteSprites[index];
		image.enabled = true;
		animator.SetBool("show", true);
		_showTime = Time.timeSinceLevelLoad;
		_showing = true;
	}

	protected void Update()
	{
		if (_showing && Time.timeSinceLevelLoad - _showTime >= 4f) {
			Clear();
		}
	}

	protected void OnEnable()
	{
		_showing = _showing && Time.timeSinceLevelLoad - _showTime < 4f;
		image.enabled = _showing;
		// Force animator update so that we don't see enabled=true and show=false at the same time.
		animator.SetBool("show", _showing);
		animator.Update(1f);
	}

	protected void OnDisable()
	{
		image.enabled = false;
	}

	protected void OnDestroy()
	{
		SetOwner(null);
	}

	static short GetNetID(GamePlayer p)
	{
		int id;
		if (p != null) {
			id  = (byte)p.persona.role << 4;
			id |= p.persona.index;
		} else {
			id = -1;
		}
		return (short)id;
	}

	public void SetOwner(GamePlayer owner)
	{
		if (_online) {
			_online = false;
			SignalGrid.Remove(this);
		}
		netID = GetNetID(owner);
		if (netID >= 0) {
			_online = true;
			SignalGrid.Add(this);
		}
	}

	public void Clear()
	{
		animator.SetBool("show", false);
		_showing = false;
	}
}
