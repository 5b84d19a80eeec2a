/*
 * Three kinds of thief HUD marker: attention, trap and bloodhound.
 */
namespace DALBEVEL {
  public enum ThiefHUDMarkerType {
    Attention,
    Trap,
    Bloodhound
  }
}
