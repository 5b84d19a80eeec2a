/*
 * On click, plays the thief or sniper honk cue for the local match role.
 */
using UnityEngine;
using UnityEngine.UI;
using Brameren;
using DALBEVEL;

public class MMVanHonk : MonoBehaviour
{
	public UISpotEffectProxy spotEffects;
	public string thiefHonkCue = "onThiefHonk";
	public string sniperHonkCue = "onSniperHonk";

	public void OnClick() {
		this.spotEffects.CueWithNameByProxy(Matchmaking.matchRole == GameRole.Thief ? thiefHonkCue : sniperHonkCue);
	}
}
