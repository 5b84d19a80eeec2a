/*
 * Declares an empty MonoBehaviour marked obsolete, with the compiler's obsolete-use warnings 612
 * and 618 turned off.
 */
using UnityEngine;
using Brameren;

#pragma warning disable 612, 618

namespace Brameren
{
	[System.Obsolete("Implement project specify APP_START & NOTIFICATION_OPEN")]
	public class Analytics : MonoBehaviour
	{
	}
}
