// Stand-in for the host game's own classes (global namespace): skeleton of the types this plug-in names.

public class AI { }
public class AssetManager { }
public class Audio { }
public class BepInPluginAttribute { }
public class BepInProcessAttribute { }
public class CameraAim { }
public class CameraGlitch { }
public class CameraShake { }
public class CameraZoom { }
public class EntityId { }
public class Events { }
public class InputSystem { }
public class ItemAttributes { }
public class ItemCartCannon { public void ShootBulletRPC() { } }
public class ItemCartLaser { }
public class ItemGun { }
public class ItemGunLaser { }
public class ItemMelee { }
public class ItemMeleeInflatableHammer { }
public class ItemMeleeWhip { }
public class ItemToggle { }
public class MenuCursor { }
public class MenuManager { }
public class MenuPage { public enum PageState { } }
public class MenuPageIndex { }
public class ParticlePrefabExplosion { }
public class ParticleScriptExplosion { }
public class PhysGrabCart { }
public class PhysGrabObject { }
public class PhysGrabObjectImpactDetector { public void EnemyInvestigate() { } }
public class PhysGrabber { }
public class PlayerAvatar { }
public class PlayerAvatarVisuals { }
public class PlayerController { }
public class PlayerDeathHead { }
public class PlayerHealth { public enum EyeOverrideState { } }
public class PlayerHealthGrab { }
public class PlayerTumble { }
public class PlayerVoiceChat { }
public class PrefabRef { }
public class Rendering { }
public class RoomVolume { }
public class SceneManagement { }
public class SemiFunc { public void EnemyGetNearestPhysObject() { } public void EnemyLookUnderCondition() { } public void PlayerVisionCheckPosition() { } public enum itemType { } }
public class SemiLaser { }
public class SemiMounting { }
public class Serialization { }
public class SlowProjectile { public void SetSpawner() { } }
public class StaticGrabObject { }
public class StatsManager { }
public class StatsUI { }
public class UraniumScript { }
public class ValuableDesertEnergyCrystalChunk { }
public class ValuableObject { }
