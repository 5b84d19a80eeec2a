/*
 * Shows a mask icon in Target. It hides the image and picks the named mask, or the equipped mask
 * when no name is given, or a random one when neither is found. It then loads that mask's sprite
 * through Core, shows the sprite and invokes OnLoaded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace DALBEVEL
{
	public class MaskLoader	:	MonoBehaviour
	{
		public Image Target;
		public Action OnLoaded;

		public void Init(string spriteName)
		{
			InitialisePortrait(spriteName);
		}
	
		void InitialisePortrait(string maskID)
		{
			Target.enabled = false;
			Constants.ThiefMask mask;
			if(string.IsNullOrEmpty(maskID))
			{
				mask = PlayerProfile.instance.mask.commodity as Constants.ThiefMask;
			}
			else
			{
				mask = Constants.FindMask(maskID);
			}
			if(null == mask)
			{
				int seed = Mathf.FloorToInt(Time.time);
				mask = Constants.ChooseRandomMask(ref seed);
			}
			Core.instance.LoadSprite(mask.icon,OnMaskLoaded);
		}

		void OnMaskLoaded(string spriteName,Sprite sprite)
		{
			Target.enabled = true;
			Target.sprite = sprite;
			if(null != OnLoaded)
			{
				OnLoaded.Invoke();
			}
		}
	}
}
