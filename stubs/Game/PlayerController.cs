// Stand-in for the host game's PlayerController (global namespace): the local player's body, its
// walking speeds and its stamina (EnergyCurrent out of EnergyStart).
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public PlayerAvatar playerAvatarScript;
    public float EnergyStart = 40f;
    public float EnergyCurrent;
    public float MoveSpeed = 3f;
    public float CrouchSpeed = 1.5f;
    public float SprintSpeed = 5f;
    // Stamina spent per second of sprinting.
    const float SprintDrain = 10f;
    float sprintRechargeAmount = 2f;
    float playerOriginalMoveSpeed;
    Rigidbody rb;
    bool sprinting;

    // The avatar and the body go on the same object before the controller.
    void Awake()
    {
        instance = this;
        playerAvatarScript = GetComponent<PlayerAvatar>();
        rb = GetComponent<Rigidbody>();
        playerOriginalMoveSpeed = MoveSpeed;
        EnergyCurrent = EnergyStart;
    }

    // Stamina recovers at sprintRechargeAmount per second while it is below EnergyStart and the
    // player is not sprinting.
    void Update()
    {
        if (EnergyCurrent < EnergyStart && !sprinting)
            EnergyCurrent = EnergyCurrent + sprintRechargeAmount * Time.deltaTime;
        if (EnergyCurrent > EnergyStart) EnergyCurrent = EnergyStart;
    }

    // Walks the body along the movement input; Shift sprints while stamina lasts, Ctrl crouches.
    void FixedUpdate()
    {
        Vector2 input = SemiFunc.InputMovement();
        float speed = MoveSpeed;
        Keyboard keyboard = Keyboard.current;
        sprinting = !keyboard[Key.LeftCtrl].isPressed && keyboard[Key.LeftShift].isPressed && EnergyCurrent > 0f && input.sqrMagnitude > 0f;
        if (keyboard[Key.LeftCtrl].isPressed) speed = CrouchSpeed;
        else if (sprinting)
        {
            speed = SprintSpeed;
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - SprintDrain * Time.fixedDeltaTime);
        }
        Vector3 move = (transform.forward * input.y + transform.right * input.x) * speed;
        if (playerAvatarScript) playerAvatarScript.rbVelocityRaw = move;
        if (!rb) return;
        // Nothing steps the physics here, so the body is moved along as well as given the speed.
        rb.linearVelocity = new Vector3(move.x, rb.linearVelocity.y, move.z);
        rb.MovePosition(rb.position + move * Time.fixedDeltaTime);
    }
}
