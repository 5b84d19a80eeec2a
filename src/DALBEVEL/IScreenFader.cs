/*
 * Fades in or out at a scaled speed and reports whether it is fading.
 */
namespace DALBEVEL
{

  public interface IScreenFader {

    void FadeOut(float speedScale);
    void FadeIn(float speedScale);
    bool IsFading {get;}

  }

}
