// Stand-in for the game's Ship: plain members for the plug-ins, not the game.
using System.Runtime.CompilerServices;
using UnityEngine;

// Slow and Back paddle with m_backwardForce; Half and Full sail, pushed by the wind.
public partial class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public BoxCollider m_floatCollider;
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 1f;
    public float m_dampingForward = 0.1f;
    public bool m_hasSail = true;
    public Speed m_speed;
    public Vector3 m_push;                  // stand-in: the push of the last FixedUpdate

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    public Speed GetSpeedSetting() => m_speed;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_push = m_speed == Speed.Full ? GetSailForce(1f, dt)
            : m_speed == Speed.Half ? GetSailForce(0.5f, dt)
            : m_speed == Speed.Slow ? transform.forward * m_backwardForce
            : m_speed == Speed.Back ? -transform.forward * m_backwardForce
            : Vector3.zero;
    }

    // Full with the wind straight behind, half of it across, none against.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetSailForce(float sailSize, float dt)
    {
        EnvMan env = EnvMan.instance;
        if (env == null) return Vector3.zero;
        float behind = 0.5f + 0.5f * Vector3.Dot(env.GetWindDir().normalized, transform.forward);
        return transform.forward * (m_sailForceFactor * sailSize * env.GetWindIntensity() * behind);
    }
}
