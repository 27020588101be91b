/*
 * Spins its object each physics step, scaled by Time.timeScale.
 */
using UnityEngine;

public class Rotator : MonoBehaviour
{
    public Vector3 rotationPerFrame;

    private void FixedUpdate()
    {
        transform.Rotate(rotationPerFrame * Time.timeScale, Space.Self);
    }
}
