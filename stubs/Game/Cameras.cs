// Stand-in for the host game's camera controllers (global namespace): CameraAim (turns the view
// toward a forced target for a while), CameraZoom (a field-of-view override), CameraShake and
// CameraGlitch (screen effects, kept as their strength and time left; nothing is drawn).
using UnityEngine;

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    Vector3 aimTarget;
    float aimTimer;
    float aimSpeed;
    int aimPriority;

    void Awake() => Instance = this;

    void Update()
    {
        if (aimTimer <= 0f) return;
        aimTimer -= Time.deltaTime;
        Vector3 toward = aimTarget - transform.position;
        if (toward.sqrMagnitude > 0f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), Mathf.Clamp01(aimSpeed * Time.deltaTime));
    }

    // A lower priority does not replace a running aim of a higher one.
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        if (aimTimer > 0f && priority < aimPriority) return;
        aimTarget = position;
        aimTimer = time;
        aimSpeed = speed;
        aimPriority = priority;
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    public float zoomCurrent = 70f;
    float zoomDefault = 70f;
    float zoomTarget;
    float zoomTimer;
    float speedIn, speedOut;
    int zoomPriority;

    void Awake()
    {
        Instance = this;
        zoomDefault = zoomCurrent;
    }

    void Update()
    {
        if (zoomTimer > 0f) zoomTimer -= Time.deltaTime;
        bool active = zoomTimer > 0f;
        zoomCurrent = Mathf.MoveTowards(zoomCurrent, active ? zoomTarget : zoomDefault, (active ? speedIn : speedOut) * 60f * Time.deltaTime);
    }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (zoomTimer > 0f && priority < zoomPriority) return;
        zoomTarget = zoom;
        zoomTimer = time;
        this.speedIn = speedIn;
        this.speedOut = speedOut;
        zoomPriority = priority;
    }
}

public class CameraShake : MonoBehaviour
{
    public static CameraShake Instance;

    public float strength;
    float timer;

    void Awake() => Instance = this;

    void Update()
    {
        if (timer > 0f && (timer -= Time.deltaTime) <= 0f) strength = 0f;
    }

    public void Shake(float strength, float time)
    {
        this.strength = Mathf.Max(this.strength, strength);
        timer = Mathf.Max(timer, time);
    }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    // Seconds of glitch left on screen.
    public float glitchTimer;

    void Awake() => Instance = this;

    void Update()
    {
        if (glitchTimer > 0f) glitchTimer -= Time.deltaTime;
    }

    public void PlayShort() => glitchTimer = Mathf.Max(glitchTimer, 0.1f);

    public void PlayLong() => glitchTimer = Mathf.Max(glitchTimer, 0.5f);
}
