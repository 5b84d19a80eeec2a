/*
 * An empty component marked obsolete, so any code that uses it gets a warning.
 */
using System;
using UnityEngine;

[Obsolete("Tint Boosting is no longer required")]
public class TintBooster : MonoBehaviour
{

}
