/*
 * Full-screen image effect that renders the camera through a private copy of the vision material
 * at quarter resolution, feeding it noise, a time value and the game controller's luminance
 * vector.
 */
using UnityEngine;

[ExecuteInEditMode]
[AddComponentMenu ("Custom/Night Vision")]
public class NightVision : MonoBehaviour {
	
	public Material visionMaterial = null;
	private Material mat = null;
    public float noiseFactor = 0.005f;
    public float timeScale = 0.5f;
        
    void Start ()
    {	
        // Copies the material so setting parameters never alters the shared asset.
        mat = new Material( visionMaterial );
        mat.SetFloat("noiseFactor", noiseFactor);
        ApplyLuminance();
	}

    void ApplyLuminance()
    {
        var gameController = GameController.instance;
        if( null!=gameController )
        {
            Vector4 lum = (Vector4) gameController.nightvisionLuminance;
            mat.SetVector("lum", lum);
        }
    }
	
    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        mat.SetFloat("time", Mathf.Sin(Time.time * Time.deltaTime) * timeScale );

		// downscale 4X

		int width = source.width/4;
		// Integer division, so a 1920×1080 source gives a 480×270 target; the second blit scales
		// it back up to the destination.
		int height = source.height/4;
		RenderTexture rt = RenderTexture.GetTemporary (width,height,0);
		Graphics.Blit( source, rt, mat );
		Graphics.Blit( rt, destination );
		RenderTexture.ReleaseTemporary (rt);
    }
}
