/*
 * Poses the thief for masks, profile or idle, tries masks on, and plays gacha reactions.
 */
namespace DALBEVEL {
  public interface IVaultThief {
    void PoseForMaskCollection();
    void PoseForProfile();
    void ReturnToIdle();
    void TryOnMask(Constants.ThiefMask mask);
    void ResetMask();
    void BeginGacha();
    void ReactToGacha();
    void EndGacha();
  }

}
