// Stand-in for the host game's noisy valuables and carts (global namespace): tools a player holds
// and works with the right mouse button (fire extinguisher, flamethrower, jackhammer, musical
// instrument), whose noise monsters come to investigate; the desert energy crystal, whose
// particles the code borrows; and the mine cart, known only by kind.
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

public class FireExtinguisherValuable : MonoBehaviour
{
    PhysGrabObject physGrabObject;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    void Update() => GrabTriggerLogic();

    // Spraying while held is heard within 8 m.
    void GrabTriggerLogic()
    {
        if (physGrabObject.grabbedLocal && Mouse.current.rightButton.isPressed)
            SemiFunc.EnemyInvestigate(transform.position, 8f);
    }
}

public class FlamethrowerValuable : MonoBehaviour
{
    PhysGrabObject physGrabObject;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    void Update() => GrabTriggerLogic();

    // Firing while held is heard within 10 m.
    void GrabTriggerLogic()
    {
        if (physGrabObject.grabbedLocal && Mouse.current.rightButton.isPressed)
            SemiFunc.EnemyInvestigate(transform.position, 10f);
    }
}

public class JackhammerValuable : MonoBehaviour
{
    PhysGrabObject physGrabObject;

    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    void Update()
    {
        if (physGrabObject.grabbedLocal && Mouse.current.rightButton.isPressed) StateActive();
    }

    // Hammering is heard within 15 m.
    void StateActive()
    {
        if (EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(transform.position, 15f, false);
    }
}

public class MusicalValuableLogic : MonoBehaviour
{
    PhysGrabObject physGrabObject;
    PhotonView photonView;

    void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    void Update()
    {
        if (!physGrabObject.grabbedLocal || !Mouse.current.rightButton.wasPressedThisFrame) return;
        if (GameManager.Multiplayer()) photonView.RPC(nameof(MusicKeyPressedRPC), RpcTarget.All, 0);
        else MusicKeyPressedRPC(0);
    }

    // Each note is heard within 10 m.
    void MusicKeyPressedRPC(int key) => SemiFunc.EnemyInvestigate(transform.position, 10f);
}

public class ValuableDesertEnergyCrystalChunk : MonoBehaviour
{
    public ParticleSystem crystalParticles;
    public ParticleSystem chargeCloudParticles;
}

public class MineCart : MonoBehaviour { }
