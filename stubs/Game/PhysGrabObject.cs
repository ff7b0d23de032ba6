// Stand-in for the host game's PhysGrabObject, StaticGrabObject, PhysGrabCart and
// PhysGrabObjectImpactDetector (global namespace): a loose physics object players grab (who
// holds it, who held it last, frozen or destroyed), a fixed grab point (a player's neck), the
// cart, and the detector that makes hard hits hurt what they hit.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool dead;
    public bool grabbedLocal;
    // The middle of the object, kept up to date every frame.
    public Vector3 centerPoint;
    public List<PhysGrabber> playerGrabbing = new();
    PhotonView photonView;
    PlayerAvatar lastPlayerGrabbing;
    bool frozen;
    float frozenTimer;
    internal bool indestructible;
    // While it runs, this client moves the object itself instead of following the network.
    float networkTrackerOverrideTimer;

    // The Rigidbody and the PhotonView go on the object first.
    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
    }

    void Update()
    {
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
        if (networkTrackerOverrideTimer > 0f) networkTrackerOverrideTimer -= Time.deltaTime;
    }

    public void NetworkTrackerOverride(float time) => networkTrackerOverrideTimer = Mathf.Max(networkTrackerOverrideTimer, time);

    // A frozen object stays still until its freeze runs out.
    void FixedUpdate()
    {
        playerGrabbing.RemoveAll(grabber => !grabber);
        if (frozenTimer > 0f && (frozenTimer -= Time.fixedDeltaTime) <= 0f) frozen = false;
        if (!frozen || !rb) return;
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    // The local player's grabber took hold of this object.
    public void GrabStarted(PhysGrabber player)
    {
        if (player.playerAvatar && player.playerAvatar.isLocal) grabbedLocal = true;
        int viewID = player.photonView ? player.photonView.ViewID : 0;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(GrabPlayerAddRPC), RpcTarget.All, viewID);
        else GrabPlayerAdd(player);
    }

    public void GrabEnded(PhysGrabber player)
    {
        if (player.playerAvatar && player.playerAvatar.isLocal) grabbedLocal = false;
        int viewID = player.photonView ? player.photonView.ViewID : 0;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(GrabPlayerRemoveRPC), RpcTarget.All, viewID);
        else GrabPlayerRemove(player);
    }

    void GrabPlayerAddRPC(int playerPhotonID, PhotonMessageInfo info) => GrabPlayerAdd(Grabber(playerPhotonID));

    public void GrabPlayerRemoveRPC(int playerPhotonID) => GrabPlayerRemove(Grabber(playerPhotonID));

    void GrabPlayerAdd(PhysGrabber grabber)
    {
        if (!grabber || playerGrabbing.Contains(grabber)) return;
        playerGrabbing.Add(grabber);
        lastPlayerGrabbing = grabber.playerAvatar;
    }

    void GrabPlayerRemove(PhysGrabber grabber) => playerGrabbing.Remove(grabber);

    // Tells every copy which grabber holds this object, where, and under which grab revision.
    void GrabLinkRPC(int playerPhotonID, Vector3 point, Vector3 localPoint, Quaternion localRotation, float grabDistance, int grabRevision)
    {
        PhysGrabber grabber = Grabber(playerPhotonID);
        if (grabber) grabber.Link(this, localPoint, grabDistance, grabRevision);
    }

    internal void GrabLink(PhysGrabber grabber, Vector3 point, Vector3 localPoint, float grabDistance, int grabRevision)
    {
        if (GameManager.Multiplayer())
            photonView.RPC(nameof(GrabLinkRPC), RpcTarget.All, grabber.photonView.ViewID, point, localPoint, Quaternion.identity, grabDistance, grabRevision);
        else grabber.Link(this, localPoint, grabDistance, grabRevision);
    }

    static PhysGrabber Grabber(int playerPhotonID)
    {
        PhotonView view = PhotonView.Find(playerPhotonID);
        return view ? view.GetComponent<PhysGrabber>() : null;
    }

    // Bodies here have no mass, so there is no override to undo.
    public void ResetMass() { }

    public void ResetIndestructible() => indestructible = false;

    public void DestroyPhysGrabObject()
    {
        dead = true;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
            if (grabber) grabber.ReleaseObject();
        Destroy(gameObject);
    }
}

// A grab point fixed to something else (a player's neck); it only keeps who holds it.
public class StaticGrabObject : MonoBehaviour
{
    public Transform colliderTransform;
    public List<PhysGrabber> playerGrabbing = new();

    void Awake()
    {
        if (!colliderTransform) colliderTransform = transform;
    }

    void Update() => playerGrabbing.RemoveAll(grabber => !grabber || !grabber.grabbed);
}

// The cart: objects inside it ride along and are safe from their own impacts.
public class PhysGrabCart : MonoBehaviour
{
    PhysGrabObject physGrabObject;
    Vector3 lastPosition;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        lastPosition = transform.position;
    }

    // Whatever sits in the cart's box is carried by the cart's motion.
    void FixedUpdate()
    {
        Vector3 moved = transform.position - lastPosition;
        lastPosition = transform.position;
        if (moved == Vector3.zero) return;
        foreach (PhysGrabObjectImpactDetector cargo in FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None))
            if (cargo.InCart(this) && cargo.transform != transform) cargo.transform.position += moved;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    const float HardImpactSpeed = 3f;
    const float ValueLossPerSpeed = 0.02f;

    PhysGrabObject physGrabObject;
    PhysGrabCart currentCart;
    float timerInCart;
    float impactDisabledTimer;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    void Update()
    {
        if (impactDisabledTimer > 0f) impactDisabledTimer -= Time.deltaTime;
        if (timerInCart > 0f && (timerInCart -= Time.deltaTime) <= 0f) currentCart = null;
    }

    void OnDisable()
    {
        currentCart = null;
        timerInCart = 0f;
    }

    internal bool InCart(PhysGrabCart cart) => currentCart == cart && timerInCart > 0f;

    public void ImpactDisable(float time) => impactDisabledTimer = time;

    // Touching a cart puts the object in it for a moment; a hard hit hurts the monster or player
    // it meets, costs a valuable some of its value and is heard by monsters nearby.
    void OnCollisionStay(Collision collision)
    {
        PhysGrabCart cart = collision.collider.GetComponentInParent<PhysGrabCart>();
        if (cart && cart.gameObject != gameObject)
        {
            currentCart = cart;
            timerInCart = 0.5f;
            return;
        }
        if (impactDisabledTimer > 0f || !physGrabObject || !physGrabObject.rb) return;
        Vector3 velocity = physGrabObject.rb.linearVelocity - (collision.rigidbody ? collision.rigidbody.linearVelocity : Vector3.zero);
        float speed = velocity.magnitude;
        if (speed < HardImpactSpeed) return;
        impactDisabledTimer = 0.2f;
        Enemy enemy = collision.collider.GetComponentInParent<Enemy>();
        if (enemy && enemy.Health) enemy.Health.Hurt(Mathf.RoundToInt(speed * 2f), velocity.normalized);
        PlayerAvatar player = ImpactGetPlayer(collision);
        if (player && player.playerHealth) player.playerHealth.Hurt(Mathf.RoundToInt(speed), true);
        if (!physGrabObject.indestructible && TryGetComponent(out ValuableObject valuable))
            valuable.ImpactBreak(speed * ValueLossPerSpeed);
        EnemyInvestigate(speed * 2f, transform.position);
    }

    // The player a hit lands on: the avatar itself or its tumbling body.
    PlayerAvatar ImpactGetPlayer(Collision collision)
    {
        PlayerTumble tumble = collision.collider.GetComponentInParent<PlayerTumble>();
        return tumble ? tumble.playerAvatar : collision.collider.GetComponentInParent<PlayerAvatar>();
    }

    public void EnemyInvestigate(float radius, Vector3 position) => SemiFunc.EnemyInvestigate(position, radius);
}
