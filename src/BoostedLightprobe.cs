/*
 * Empty component marked obsolete; it adds no behavior to its GameObject.
 */
using System;
using UnityEngine;

#pragma warning disable 618
[Obsolete("Boosting lightprobs is no longer required")]
public class BoostedLightprobe : MonoBehaviour
{
}
#pragma warning restore 618
