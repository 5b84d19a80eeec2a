/*
 * Holds only the PanelType enum, whose eighteen members are numbered from 0 in declaration order;
 * the comment inside caps the count at 32, and inserting a member mid-list would shift every later
 * value.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using ExitGames.Client.Photon;

namespace DALBEVEL {
  public static class NarrativePanel {

    // There's a maximum of 32 panel types
    public enum PanelType {
      VaultEntry,
      RoleSelection,
      Van,
      Profile,
      Options,
      Store,
      EndOfRound,
      DevOptions,
      Achievements,
      BagStore,
      RifleStore,
      MaskStore,
      BlackMarket,
      SniperRoom,
      GachaSelection,
      Challenges,
      Leaderboards,
      Clans
    }

  }

}
