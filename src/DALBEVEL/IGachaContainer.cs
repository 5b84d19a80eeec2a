/*
 * Shows, hides, resets and begins a container at a quality, and OpenContainer takes an Action.
 */
namespace DALBEVEL {

  public interface IGachaContainer {
    void HideApparatus();
    void ShowApparatus();
    void ResetContainer( bool instant );
    void BeginContainer( Constants.CommodityQuality quality );
    void OpenContainer( System.Action onOpened );
  }

}
