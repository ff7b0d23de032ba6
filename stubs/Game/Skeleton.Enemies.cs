// Stand-in for the host game's own classes (global namespace): skeleton of the types this plug-in names.

public class BirthdayBoyBalloon { }
public class Enemy { public void Update() { } }
public class EnemyAnimal { public enum State { } }
public class EnemyAttackStuckPhysObject { }
public class EnemyBang { public enum State { } }
public class EnemyBangDirector { public enum State { } }
public class EnemyBeamer { public enum State { } }
public class EnemyBirthdayBoy { public enum State { } }
public class EnemyBombThrower { public enum State { } }
public class EnemyBombThrowerHead { }
public class EnemyBowtie { public enum State { } }
public class EnemyBowtieAnim { }
public class EnemyCeilingEye { public enum State { } }
public class EnemyDirector { }
public class EnemyDuck { public enum State { } }
public class EnemyElsa { public enum State { } }
public class EnemyFloater { public enum State { } }
public class EnemyFloaterAnim { }
public class EnemyGnome { public enum State { } }
public class EnemyGnomeDirector { public enum State { } }
public class EnemyHeadAnimationSystem { }
public class EnemyHeadController { }
public class EnemyHeadGrabber { public enum State { } }
public class EnemyHeadGrabberAnim { }
public class EnemyHealth { public void Death() { } }
public class EnemyHeartHugger { public enum State { } }
public class EnemyHeartHuggerGasGuider { }
public class EnemyHidden { public enum State { } }
public class EnemyHunter { public enum State { } }
public class EnemyNavMeshAgent { }
public class EnemyOnScreen { public void GetOnScreen() { } public void OnScreenPlayerUpdateRPC() { } }
public class EnemyOogly { public void UpdateEvilEyesTimer() { } }
public class EnemyParent { public void Despawn() { } }
public class EnemyRigidbody { public void OnCollisionStay() { } }
public class EnemyRobe { public enum State { } }
public class EnemyRobeAnim { }
public class EnemyRunner { public enum State { } }
public class EnemyShadow { public enum State { } }
public class EnemySlowMouth { public enum State { } }
public class EnemySlowMouthAttaching { }
public class EnemySlowWalker { public enum State { } }
public class EnemySlowWalkerAnim { public void AttackStart() { } }
public class EnemySnatcher { public void FrontPunchHurtTick() { } public void FrontPunchTry() { } public void PlayerVisible() { } public enum State { } }
public class EnemySpinny { public enum State { } }
public class EnemyState { }
public class EnemyStateInvestigate { }
public class EnemyStateStunned { }
public class EnemyThinMan { public enum State { } }
public class EnemyThinManAnim { public void NoticeSet() { } }
public class EnemyTick { public enum State { } }
public class EnemyTickAnim { }
public class EnemyTricycle { public enum State { } }
public class EnemyTriggerAttack { }
public class EnemyTumbler { public enum State { } }
public class EnemyUpscream { public enum State { } }
public class EnemyUpscreamAnim { }
public class EnemyValuableThrower { public enum State { } }
public class EnemyVirus { public enum State { } }
public class EnemyVision { }
public class FloaterAttackLogic { }
public class FloaterLine { }
public class HurtCollider { }
public class SlowWalkerAttack { }
