/*
 * An ItemMarker carrying alert, avoid and defuse icons plus an internal link to its SniperTrap.
 */
using UnityEngine;

public class DefuseTrapMarker : ItemMarker
{
    public GameObject trapAlertIcon = null;
    public GameObject trapAvoidIcon = null;
    public GameObject trapDefuseIcon = null;

    internal SniperTrap sniperTrap = null;
}
