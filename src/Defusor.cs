/*
 * Registers its transform with the GrabEffects singleton while enabled and removes it when
 * disabled, and draws a cyan unit-sphere gizmo in the editor.
 */
using UnityEngine;

public class Defusor : MonoBehaviour
{
    private void OnEnable()
    {
        GrabEffects.Instance.AddDefusor(transform);
    }

    private void OnDisable()
    {
        GrabEffects.Instance.RemoveDefusor(transform);
    }

    private void DrawGizmo( bool selected )
    {
        Color color = new Color( 0, 0.7f, 1.0f, 1.0f );
        color.a = selected ? 0.3f : 0.1f;
        Gizmos.color = color;
        // Drawing in local space makes the unit sphere show the object's scale, so a scale of 3
        // draws a sphere of radius 3; a selected object is drawn more opaque.
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawSphere( Vector3.zero, 1f );
        color.a = selected ? 0.5f : 0.2f;
        Gizmos.color = color;
        Gizmos.DrawWireSphere( Vector3.zero, 1f );        
    }

    public void OnDrawGizmos()
    {
        DrawGizmo( false );
    }

    public void OnDrawGizmosSelected()
    {
        DrawGizmo( true );
    }
}
