// Stand-in for the host game's PhysGrabber and PhysGrabBeam (global namespace): a player's grab
// beam; while the local player holds the left mouse button it grabs what is in front of the eyes
// (a loose object or a fixed grab point such as a teammate's neck) and carries it there.
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class PhysGrabber : MonoBehaviour
{
    const float GrabRange = 4f;

    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public float grabStrength = 1f;
    public Transform grabbedObjectTransform;
    public PhysGrabBeam physGrabBeamComponent;
    public float physGrabForcesDisabledTimer;
    internal PhotonView photonView;
    PhysGrabObject grabbedPhysGrabObject;
    StaticGrabObject grabbedStaticGrabObject;
    int grabRevision;
    Vector3 grabPoint;
    Vector3 localGrabPoint;
    float grabDistance;

    // Goes on the avatar's object, next to its PhotonView.
    void Awake()
    {
        playerAvatar = GetComponentInParent<PlayerAvatar>();
        playerAvatar.physGrabber = this;
        photonView = GetComponent<PhotonView>();
        physGrabBeamComponent = GetComponentInChildren<PhysGrabBeam>();
    }

    void Update()
    {
        if (physGrabForcesDisabledTimer > 0f) physGrabForcesDisabledTimer -= Time.deltaTime;
        if (!playerAvatar.isLocal) return;
        bool hold = Mouse.current.leftButton.isPressed && !playerAvatar.isDisabled;
        if (hold && !grabbed) RayCheck();
        else if (!hold && grabbed) ReleaseObject();
    }

    Transform Eyes => playerAvatar.PlayerVisionTarget ? playerAvatar.PlayerVisionTarget.VisionTransform : playerAvatar.transform;

    // The nearest thing in front of the eyes that is not part of this player.
    void RayCheck()
    {
        Transform eyes = Eyes;
        RaycastHit? nearest = null;
        foreach (RaycastHit hit in Physics.RaycastAll(eyes.position, eyes.forward, GrabRange, ~0, QueryTriggerInteraction.Ignore))
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != playerAvatar && (nearest == null || hit.distance < nearest.Value.distance))
                nearest = hit;
        if (nearest is not RaycastHit found) return;
        StaticGrabObject fixedPoint = found.collider.GetComponentInParent<StaticGrabObject>();
        if (fixedPoint)
        {
            grabbed = true;
            grabbedStaticGrabObject = fixedPoint;
            grabbedObjectTransform = fixedPoint.transform;
            fixedPoint.playerGrabbing.Add(this);
            return;
        }
        PhysGrabObject item = found.collider.GetComponentInParent<PhysGrabObject>();
        if (!item || item.dead) return;
        grabbedPhysGrabObject = item;
        grabPoint = found.point;
        localGrabPoint = item.transform.InverseTransformPoint(found.point);
        grabDistance = found.distance;
        StartGrabbingPhysObject();
    }

    // A new grab gets the next revision, which every copy learns with the link.
    void StartGrabbingPhysObject()
    {
        grabRevision++;
        grabbed = true;
        grabbedObjectTransform = grabbedPhysGrabObject.transform;
        grabbedPhysGrabObject.GrabLink(this, grabPoint, localGrabPoint, grabDistance, grabRevision);
        grabbedPhysGrabObject.GrabStarted(this);
    }

    internal void Link(PhysGrabObject item, Vector3 localPoint, float distance, int revision)
    {
        grabbed = true;
        grabbedPhysGrabObject = item;
        grabbedObjectTransform = item.transform;
        localGrabPoint = localPoint;
        grabDistance = distance;
        grabRevision = revision;
    }

    internal void ReleaseObject()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        if (grabbedStaticGrabObject) grabbedStaticGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedStaticGrabObject = null;
        grabbedObjectTransform = null;
    }

    // The held object's grab point is pulled to the point in front of the eyes, faster with a
    // stronger grip.
    void FixedUpdate()
    {
        if (!grabbed || !grabbedPhysGrabObject || !grabbedPhysGrabObject.rb || physGrabForcesDisabledTimer > 0f) return;
        Transform eyes = Eyes;
        Vector3 target = eyes.position + eyes.forward * grabDistance;
        Vector3 held = grabbedPhysGrabObject.transform.TransformPoint(localGrabPoint);
        Rigidbody body = grabbedPhysGrabObject.rb;
        body.MovePosition(body.position + (target - held) * Mathf.Clamp01(grabStrength * 0.5f));
    }

    public void OverridePhysGrabForcesDisable(float time) => physGrabForcesDisabledTimer = time;
}

public class PhysGrabBeam : MonoBehaviour
{
    // Where the beam leaves the player's hand.
    public Transform PhysGrabPointOrigin;

    void Awake()
    {
        if (!PhysGrabPointOrigin) PhysGrabPointOrigin = transform;
    }
}
