/*
 * Flies the local player's own jet from take-off to exit. Begin borrows the gameplay camera, saves
 * its settings, hides the body and HUD, and starts a scripted take-off. Each Update then runs the
 * launch, free flight, a landing or a jump between moons, and also aims, fires tracer bullets,
 * feeds the engine sounds and fills the cockpit instruments. LateUpdate works out the view pose,
 * and a hook that runs before rendering applies it to the camera. Every way out of the jet (eject,
 * crash, shoot-down, landing, abort) goes through LeaveJet, which restores what Begin changed.
 * What follows depends on the exit: a steerable parachute, a spinning wreck, or a parked jet that
 * can be boarded again with E.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace JetCheatMod;

/// <summary>Your own jet: takes off from where you stand, flies forward like a plane, and fires forward.</summary>
internal sealed class JetFlight : MonoBehaviour
{
    /// <summary>
    /// Caps the mouse turn rate in Fly. UpdateInstruments also divides by it to move the cockpit
    /// stick: a turn at this limit gives 1.5 times full deflection, which is then clamped to 1.
    /// </summary>
    private const float TurnRateLimit = 200f;   // Degrees a second at most.
    /// <summary>
    /// Roll rate in degrees a second with A or D fully held. Fly eases rollRate toward this, and
    /// the stick animation divides by it.
    /// </summary>
    private const float RollRate = 160f;
    /// <summary>
    /// Speed gained or lost per second while W or S is held in free flight. Fly then clamps the
    /// result to the configured speed range.
    /// </summary>
    private const float Throttle = 32f;
    /// <summary>
    /// Guns fires one shot every 1/14 s while the trigger is held. The same value sets
    /// ReloadSeconds: 70 / 14 = 5 seconds.
    /// </summary>
    private const float FireRate = 14f;         // Bullets per second.
    /// <summary>
    /// Muzzle speed in metres a second. At 60 frames a second a bullet moves 10 m per frame, and
    /// UpdateBullets raycasts across exactly that step.
    /// </summary>
    private const float BulletSpeed = 600f;
    /// <summary>
    /// Length of the aiming ray in Aim when neither the ground, a body nor a jet shortens it.
    /// </summary>
    private const float AimDistance = 1500f;    // Where the guns are aimed when nothing is in the way.
    /// <summary>
    /// Radar scale when no other jet is in contact. With contacts, UpdateInstruments widens it to
    /// between 300 and 3000.
    /// </summary>
    private const float RadarRange = 200f;      // Metres across the radar.
    /// <summary>
    /// Seconds the engine spools on the ground before anything moves. An air start sets launchTime
    /// to this value, so the spool is skipped.
    /// </summary>
    private const float SpoolEnd = 1.3f;
    /// <summary>
    /// The nose starts turning from the climb toward level here. The turn takes SpoolEnd seconds,
    /// so it finishes at 4.6, together with LaunchEnd.
    /// </summary>
    private const float PitchOverStart = 3.3f;
    /// <summary>
    /// Once launchTime reaches this, Launch hands the jet over to free flight at no less than 65
    /// m/s.
    /// </summary>
    private const float LaunchEnd = 4.6f;
    /// <summary>
    /// The camera starts swooping from the side view into the chase view here and arrives at
    /// LaunchEnd. PlaceCamera widens the field of view over the same span.
    /// </summary>
    private const float SwoopStart = 2.9f;
    /// <summary>
    /// Seconds after lift-off the nose takes to rise to LaunchClimb.
    /// </summary>
    private const float ClimbTime = 1f;
    /// <summary>
    /// Climb pitch in Euler degrees. A negative X rotation raises the nose, so -80 is nearly
    /// straight up.
    /// </summary>
    private const float LaunchClimb = -80f;
    /// <summary>
    /// Pitch the launch settles on at its end: the nose stays 14 degrees above level.
    /// </summary>
    private const float LaunchLevel = -14f;
    /// <summary>
    /// One full roll during the climb. It starts 0.55 s after lift-off and is spread over
    /// LaunchRollTime.
    /// </summary>
    private const float LaunchRoll = 360f;
    private const float LaunchRollTime = 1.25f;
    /// <summary>
    /// Tail smoke starts at this launch time and is thick until 2 s.
    /// </summary>
    private const float SmokeStart = 0.78f;
    /// <summary>Five seconds at <see cref="FireRate"/> bullets a second.</summary>
    internal const int Magazine = 70;
    /// <summary>How fast the guns fire.</summary>
    internal const float GunRate = 14f;
    /// <summary>How fast they fly, so the menu can show how far they reach.</summary>
    internal const float GunSpeed = 600f;
    // Trees sit on this layer; nothing lands or stands on it.
    private const int TreeLayer = 25;
    // A belt of 70 rounds: about five seconds, then the gun is dead until it is reloaded.
    private const float ReloadSeconds = Magazine / FireRate;
    // Once the trigger has been let go this long, the belt refills at the reload rate.
    private const float TopUpDelay = 0.6f;
    private const float LandAltitude = 30f;     // Lands from this height...
    private const float LandSpeed = 35f;        // ...at no more than this speed.
    /// <summary>
    /// Seconds a landing takes. LandStep advances a 0-to-1 progress by dt / LandTime.
    /// </summary>
    private const float LandTime = 2.6f;
    /// <summary>
    /// The tail keeps smoking while landing progress is below this fraction.
    /// </summary>
    private const float LandSmoke = 0.55f;
    /// <summary>
    /// Also used to find the ground under a boarded jet: its position minus this offset.
    /// </summary>
    private const float GroundOffset = 1.1f;    // How high the jet sits above the ground.
    /// <summary>
    /// Farthest sideways distance StandSpot tries, beyond the nearer candidates.
    /// </summary>
    private const float StandAside = 11f;
    private const float BoardDistance = 9f;     // How close you must stand to climb back into a parked jet.
    /// <summary>
    /// Delay after ejection before the canopy starts to open. OnGUITimed also reuses it as the time
    /// the black screen after a cockpit take-off takes to clear.
    /// </summary>
    private const float ChuteOpenDelay = 0.3f;
    /// <summary>
    /// Once opening starts, the canopy goes from 0 to fully open over this many seconds. Steering
    /// and glide both scale with that fraction.
    /// </summary>
    private const float ChuteOpenTime = 1f;
    /// <summary>
    /// SlowFall writes the wanted vertical speed plus one frame of this gravity into the player's
    /// fall value.
    /// </summary>
    private const float GameGravity = 38f;
    /// <summary>
    /// Longest downward ray used for the altitude readout. With no hit, the altitude falls back to
    /// the jet's world height.
    /// </summary>
    private const float GroundRayMax = 2000f;
    /// <summary>
    /// Length of the view dip after a parachute landing. The first quarter goes down, the rest
    /// comes back up.
    /// </summary>
    private const float LandingDipTime = 0.75f;
    /// <summary>
    /// Deepest the dip can go, in metres. Touchdown picks between 0.25 and this depth by impact
    /// speed.
    /// </summary>
    private const float LandingDipDepth = 0.6f;

    private float radarRange;                   // Eased, so adding a jet does not yank the rings.
    /// <summary>
    /// Rounds left in the belt. Guns takes one per shot and starts a reload when it hits zero.
    /// </summary>
    private int ammo = Magazine;
    // Counts down while the belt is being changed.
    private float reloadTimer;
    /// <summary>
    /// Made once by ReloadSound the first time it is needed, then reused for the reload, top-up and
    /// refill clicks.
    /// </summary>
    private AudioClip reloadClip;
    /// <summary>
    /// Refilled each frame from RemoteJets in UpdateInstruments. The same list object is reused
    /// every frame.
    /// </summary>
    private readonly List<RemoteJets.Contact> contacts = new();
    /// <summary>
    /// One entry per other jet. x and y are its right and forward offsets divided by radarRange; z
    /// is 1 for a bot and 0 otherwise.
    /// </summary>
    private readonly List<Vector3> radarJets = new();
    /// <summary>
    /// Throttle lever from 0 to 1. It eases toward W, S or a speed-based rest point, and LeverAngle
    /// maps it to -35 to 35 degrees.
    /// </summary>
    private float lever = 0.5f;
    /// <summary>
    /// Seconds since the trigger was last held. Topping up waits until this passes TopUpDelay.
    /// </summary>
    private float triggerIdle;
    /// <summary>
    /// Fraction of a round saved by TopUp until a whole round can be added.
    /// </summary>
    private float topUpBank;
    /// <summary>
    /// Counts down to the next refresh of the nearest-jet text, which is rebuilt at most every 0.25
    /// s unless a contact appears or vanishes.
    /// </summary>
    private float nearestTimer;
    private string nearestText;
    /// <summary>
    /// Shared hit buffer for Aim and UpdateBullets. No more than 64 hits are seen per query.
    /// </summary>
    private readonly RaycastHit[] rayHits = new RaycastHit[64];
    /// <summary>
    /// Shared buffer for the overlap queries in Splash, capped at 64 colliders.
    /// </summary>
    private readonly Collider[] overlaps = new Collider[64];
    /// <summary>
    /// Reused by HideUnder for each GetComponentsInChildren call.
    /// </summary>
    private readonly List<Renderer> foundRenderers = new();

    /// <summary>
    /// Set in Awake. Flying and Parachuting read state through it.
    /// </summary>
    internal static JetFlight Instance;

    /// <summary>
    /// True from the end of Begin until LeaveJet. It covers the launch, free flight, jumps and
    /// landing.
    /// </summary>
    private bool flying;
    /// <summary>
    /// The local player, captured in Begin. It stays set after leaving, so the parachute and
    /// landing code can still use it.
    /// </summary>
    private PlayerControllerB player;
    /// <summary>
    /// The jet being flown. On exit it becomes the wreck or the parked jet, or it is destroyed.
    /// </summary>
    private JetModel model;
    /// <summary>
    /// Root transform of model. It is null whenever no jet is being flown.
    /// </summary>
    private Transform jet;
    /// <summary>
    /// Speed in metres a second along the jet's nose.
    /// </summary>
    private float speed;
    /// <summary>
    /// 1 is undamaged. TakeHits lowers it and the jet is shot down at zero or below.
    /// </summary>
    private float health = 1f;
    private bool boosting;
    private bool firing;

    /// <summary>
    /// Eased turn rate in degrees a second: x is yaw and y is pitch.
    /// </summary>
    private Vector2 turnRate;
    /// <summary>
    /// Eased roll rate in degrees a second. A positive value rolls to the left, from the A key.
    /// </summary>
    private float rollRate;

    /// <summary>
    /// True through the scripted take-off. Mouse and keys do not steer while it is set.
    /// </summary>
    private bool launching;
    /// <summary>
    /// Seconds into the take-off. An air start begins it at SpoolEnd.
    /// </summary>
    private float launchTime;
    /// <summary>
    /// False when there is a roof overhead. The jet then starts in the air with no spool, blasts or
    /// dust.
    /// </summary>
    private bool groundLaunch;
    /// <summary>
    /// Ground point the flight is measured from: altitude text, the high sky, and the cloud height
    /// for weather.
    /// </summary>
    private Vector3 groundStart;
    /// <summary>
    /// Where the jet stands, or hangs, at the start of the take-off.
    /// </summary>
    private Vector3 launchFrom;
    /// <summary>
    /// Level heading of the take-off, yaw only. Launch builds every take-off rotation on top of it.
    /// </summary>
    private Quaternion launchYaw;
    /// <summary>
    /// Side camera spot that watches the take-off, found by CinemaSpot.
    /// </summary>
    private Vector3 cinemaPosition;
    /// <summary>
    /// Time until the next dust puff when the ground blast effect is unavailable.
    /// </summary>
    private float dustTimer;
    /// <summary>
    /// Time until the next fallback smoke puff when no particle trail exists.
    /// </summary>
    private float puffTimer;
    /// <summary>
    /// Total trees broken by this jet's bullets.
    /// </summary>
    private int treesBroken;

    /// <summary>
    /// The player's own gameplay camera, borrowed while flying. The fields below save its settings
    /// so LeaveJet can restore them.
    /// </summary>
    private Camera cam;
    /// <summary>
    /// Cockpit view when true, chase view when false. E toggles it.
    /// </summary>
    private bool firstPerson = true;
    private Vector3 camLocalPosition;
    private Quaternion camLocalRotation;
    private float camFov;
    private float camNear;
    /// <summary>
    /// Far plane saved before flying. When the sky is torn down with no flight or chute left, the
    /// camera goes back to this.
    /// </summary>
    private float camFar = 400f;
    /// <summary>
    /// Culling mask saved in Begin. PlaceCamera starts from it each frame and removes only the
    /// visor layer.
    /// </summary>
    private int camMask = -1;
    /// <summary>
    /// Renderers this component switched off. Only these are switched back on by LeaveJet.
    /// </summary>
    private readonly List<Renderer> hiddenBody = new();
    /// <summary>
    /// Where the camera goes this frame, worked out in LateUpdate and applied in PlaceCamera. Aim
    /// also starts its rays here.
    /// </summary>
    private Vector3 viewPosition;
    /// <summary>
    /// Camera rotation for this frame, paired with viewPosition.
    /// </summary>
    private Quaternion viewRotation;
    /// <summary>
    /// Smoothed chase camera position. It lags the point 17 m behind and 4.5 m above the jet.
    /// </summary>
    private Vector3 chasePosition;
    /// <summary>
    /// Smoothed up direction for the chase camera, so its roll follows the jet's roll with a lag.
    /// </summary>
    private Vector3 chaseUp;
    /// <summary>
    /// Strength of the camera jolt. Several events raise it to a floor, and it drains at 2 per
    /// second.
    /// </summary>
    private float shake;

    /// <summary>
    /// Whether the first-person arms were visible before Begin, so LeaveJet can put them back as
    /// they were.
    /// </summary>
    private bool armsWereOn;
    /// <summary>
    /// Set only when Begin hid the HUD, so LeaveJet unhides only what it hid.
    /// </summary>
    private bool hidHud;
    /// <summary>
    /// Held item whose meshes are hidden while flying. ShowItem shows it again.
    /// </summary>
    private GrabbableObject hiddenItem;

    /// <summary>
    /// World point both guns converge on, set by Aim each frame. The crosshair is drawn there.
    /// </summary>
    private Vector3 aimPoint;
    /// <summary>
    /// Time until the next shot. It can go below zero, so a slow frame fires several shots to catch
    /// up.
    /// </summary>
    private float fireTimer;
    /// <summary>
    /// Index of the muzzle that fires next. It alternates between guns.
    /// </summary>
    private int nextGun;
    /// <summary>
    /// Time the muzzle flash stays lit after the last shot.
    /// </summary>
    private float flashTimer;
    /// <summary>
    /// Parent of all tracer objects. Destroying it in LeaveJet removes pooled and live tracers
    /// together.
    /// </summary>
    private GameObject fxRoot;
    /// <summary>
    /// Glow material shared by every tracer, destroyed in LeaveJet.
    /// </summary>
    private Material tracerMaterial;
    /// <summary>
    /// Bullets in flight, advanced and hit-tested by UpdateBullets.
    /// </summary>
    private readonly List<Bullet> bullets = new();
    /// <summary>
    /// Tracers no longer in use, kept inactive and reused by Fire before new ones are made.
    /// </summary>
    private readonly Stack<GameObject> freeTracers = new();

    // The jet you ejected from, spinning down until it hits the ground.
    private JetModel wreck;
    /// <summary>
    /// Smoke attached to the wreck. When it is empty or null, UpdateWreck leaves puffs behind
    /// instead.
    /// </summary>
    private List<ParticleSystem> wreckSmoke;
    /// <summary>
    /// The wreck's velocity. It starts at the jet's forward speed, at least 30 m/s, and gains 9.8
    /// m/s² downward.
    /// </summary>
    private Vector3 wreckVelocity;
    /// <summary>
    /// Seconds the wreck has fallen. After 25 it explodes wherever it is.
    /// </summary>
    private float wreckAge;
    /// <summary>
    /// Time until the next fallback smoke puff behind the wreck.
    /// </summary>
    private float wreckPuff;

    /// <summary>
    /// Distant sky built in Begin or EndWarp. It is kept through a parachute fall and destroyed
    /// once neither a jet nor a chute is left.
    /// </summary>
    private HighSky sky;

    // The parachute after the jet is lost, and the ones already on the ground folding away.
    private Parachute chute;
    /// <summary>
    /// Seconds since StartChute. Opening, touchdown checks and the 120 s limit all read it.
    /// </summary>
    private float chuteAge;
    /// <summary>
    /// Height above whatever is below the player, or 0 when the downward ray hits nothing.
    /// </summary>
    private float chuteAltitude;
    /// <summary>
    /// How long the player has stood grounded under the chute. Touchdown fires after 0.05 s of it.
    /// </summary>
    private float groundedTime;
    /// <summary>
    /// Game time until which ProtectLanding keeps fall damage off after a landing or a step out of
    /// a parked jet.
    /// </summary>
    private float protectUntil;
    /// <summary>
    /// Canopies already on the ground, folding away until UpdateCollapse reports them done.
    /// </summary>
    private readonly List<Parachute> landedChutes = new();
    /// <summary>
    /// Weather renderers hidden above the clouds. ShowWeather switches back on only these.
    /// </summary>
    private readonly List<Renderer> hiddenWeather = new();

    /// <summary>
    /// Engine loop. This and the two loops below are created in Awake on this object as 2D sources.
    /// </summary>
    private AudioSource engineAudio;
    private AudioSource afterburnerAudio;
    private AudioSource windAudio;
    /// <summary>
    /// Plays one-shot sounds: gun shots without a gun loop, and the reload clicks.
    /// </summary>
    private AudioSource effectAudio;
    private AudioClip gunClip;
    /// <summary>
    /// Created on the first flight and kept for later ones. Only newly built jets are given its
    /// textures as cockpit screens.
    /// </summary>
    private Instruments instruments;
    /// <summary>
    /// Cockpit readings gathered by UpdateInstruments, drawn on the screens and also read by
    /// LowAndSlow and ThirdPersonText.
    /// </summary>
    private CockpitState state;
    /// <summary>
    /// Enemy positions on the radar, scaled so the ring edge is 1. Rebuilt twice a second.
    /// </summary>
    private readonly List<Vector2> blips = new();
    /// <summary>
    /// Time until the next enemy scan for the radar.
    /// </summary>
    private float blipTimer;
    /// <summary>
    /// When the flight began, so Hints can show for 9 s after the take-off.
    /// </summary>
    private float startTime;
    /// <summary>
    /// Solid world layers from MoonCompat. Used for collisions, ground rays and aiming.
    /// </summary>
    private int environmentMask;
    /// <summary>
    /// Enemy layer mask, used by the aiming ray, bullet hits and splash damage.
    /// </summary>
    private int enemyMask;
    /// <summary>
    /// Player layer mask, taken from the round when one exists. Otherwise it is looked up by layer
    /// name.
    /// </summary>
    private int playerMask;

    /// <summary>
    /// True while LandStep moves the jet to its landing spot. Flight input is ignored meanwhile.
    /// </summary>
    private bool landing;
    /// <summary>
    /// Landing progress from 0 to 1, advanced by dt / LandTime.
    /// </summary>
    private float landTime;
    /// <summary>
    /// Speed at the start of the landing. It falls to zero as the jet moves in.
    /// </summary>
    private float landStartSpeed;
    /// <summary>
    /// Start and end points of the landing. landTo is the chosen ground point raised by
    /// GroundOffset.
    /// </summary>
    private Vector3 landFrom;
    private Vector3 landTo;
    /// <summary>
    /// Rotation at the start of the landing and the rotation the jet settles into on the slope.
    /// </summary>
    private Quaternion landTurnFrom;
    private Quaternion landTurnTo;
    /// <summary>
    /// Time until the next dust puff while landing without a ground blast.
    /// </summary>
    private float landDust;

    /// <summary>
    /// A jet left standing after a landing. It stays there until it is boarded, the ship leaves, or
    /// the round ends.
    /// </summary>
    private JetModel parked;
    /// <summary>
    /// Box added to the parked jet so it can be stood on. StandSpot skips hits on it.
    /// </summary>
    private BoxCollider parkedCollider;
    /// <summary>
    /// Whether the local player is within BoardDistance of the parked jet. The board prompt is
    /// shown only then.
    /// </summary>
    private bool nearParked;

    // Driven from the console instead of the keyboard and mouse.
    internal bool TestControl;
    /// <summary>
    /// Turn rate in degrees a second as x yaw and y pitch, passed to Fly without the mouse cap.
    /// </summary>
    internal Vector2 TestTurn;
    /// <summary>
    /// Roll input, clamped to -1 to 1. A positive value rolls the same way as A.
    /// </summary>
    internal float TestRoll;
    /// <summary>
    /// Above zero acts as W, below zero as S, and zero as neither.
    /// </summary>
    internal int TestThrottle;
    /// <summary>
    /// Holds the trigger while set. BeginWarp clears it.
    /// </summary>
    internal bool TestFire;
    /// <summary>
    /// Overrides W and S under the parachute: above zero glides fast, below zero brakes, and zero
    /// leaves the keys in charge.
    /// </summary>
    internal int TestChuteGlide;

    /// <summary>
    /// Parachute velocity. Only its horizontal part moves the controller; its vertical part is
    /// written as the fall value.
    /// </summary>
    private Vector3 chuteVelocity;
    /// <summary>
    /// Parachute yaw in degrees, steered by A and D once the canopy opens.
    /// </summary>
    private float chuteHeading;
    /// <summary>
    /// Canopy sway in degrees: x from speeding up or slowing down, y from steering. Capped at 35.
    /// </summary>
    private Vector2 chuteSwing;
    private Vector2 chuteSwingSpeed;
    /// <summary>
    /// Move input state before the chute took over, restored when the chute ends or touches down.
    /// </summary>
    private bool chuteMoveWasDisabled;

    /// <summary>
    /// Seconds left in the landing dip of the view.
    /// </summary>
    private float landingDip;
    /// <summary>
    /// How deep this dip goes, set by Touchdown from the impact speed.
    /// </summary>
    private float landingDepth;
    /// <summary>
    /// True once the camera's rest position has been saved for the current dip.
    /// </summary>
    private bool dipping;
    /// <summary>
    /// Camera local position before the dip, restored when the dip ends or a flight starts.
    /// </summary>
    private Vector3 dipBase;

    /// <summary>
    /// Set at the first launch frame past the spool, so the field of view kick happens once.
    /// </summary>
    private bool liftedOff;
    /// <summary>
    /// Extra field of view at lift-off, worth 9 degrees at 1. It fades at 1.6 a second.
    /// </summary>
    private float fovKick;
    /// <summary>
    /// Black overlay strength after a cockpit take-off. It clears over ChuteOpenDelay seconds.
    /// </summary>
    private float launchFade;
    /// <summary>
    /// Smoothed look direction of the side camera during the take-off.
    /// </summary>
    private Quaternion launchLook;
    /// <summary>
    /// False until the first launch camera frame, which snaps the look instead of easing it.
    /// </summary>
    private bool launchLookSet;
    /// <summary>
    /// Tail smoke particle system, found on or made for the model on first use. Eject clears it.
    /// </summary>
    private ParticleSystem trail;
    /// <summary>
    /// Ground blasts fired so far, or -1 once the blast effect failed. At -1 the code switches to
    /// dust puffs.
    /// </summary>
    private int blasts;
    /// <summary>
    /// Looping gun sound, if Effects could make one. Fire plays one-shots when it is null.
    /// </summary>
    private AudioSource gunLoop;
    /// <summary>
    /// The gun loop is requested on the first Guns call only, whether or not it succeeds.
    /// </summary>
    private bool gunLoopTried;
    /// <summary>
    /// Time until KeepBodyHidden checks the body and weather again.
    /// </summary>
    private float bodyCheck;

    /// <summary>
    /// The player's position, or zero with no player. Readable whether or not a chute is out.
    /// </summary>
    internal Vector3 ChutePosition => player != null ? player.transform.position : Vector3.zero;

    internal int Ammo => ammo;
    /// <summary>
    /// True from the moment the belt runs dry until UpdateReload refills it.
    /// </summary>
    internal bool Reloading => reloadTimer > 0f;
    /// <summary>
    /// Reload progress from 0 to 1. For example, with 2.5 of the 5 seconds left this gives 0.5.
    /// When no reload is running it reads 1.
    /// </summary>
    internal float Reload01 => reloadTimer > 0f ? 1f - reloadTimer / ReloadSeconds : 1f;

    /// <summary>
    /// Starts the five-second belt change. It plays the clicks and shows RELOADING.
    /// </summary>
    private void StartReload()
    {
        // A reload already running is not restarted, so its timer and sound are not reset.
        if (reloadTimer > 0f)
        {
            return;
        }
        reloadTimer = ReloadSeconds;
        if (reloadClip == null)
        {
            reloadClip = ReloadSound();
        }
        if (effectAudio != null)
        {
            effectAudio.PlayOneShot(reloadClip, Plugin.Volume.Value * 0.7f);
        }
        Flash("RELOADING");
    }

    /// <summary>How far the throttle lever in the cockpit is pushed, in degrees.</summary>
    internal float LeverAngle => Mathf.Lerp(-35f, 35f, lever);

    /// <summary>
    /// Refills a part-used belt after the trigger has been released. The rate is Magazine /
    /// ReloadSeconds = 14 rounds a second, starting 0.6 s after the trigger is let go.
    /// </summary>
    private void TopUp(bool trigger, float dt)
    {
        // Holding the trigger resets both the idle time and any fraction already banked.
        if (trigger)
        {
            triggerIdle = 0f;
            topUpBank = 0f;
            return;
        }
        triggerIdle += dt;
        // No top-up during a full reload, with a full belt, or before the delay.
        if (reloadTimer > 0f || ammo >= Magazine || triggerIdle < TopUpDelay)
        {
            return;
        }
        // Worked example: at 60 frames a second each frame banks 14/60 ≈ 0.23 rounds, so a whole
        // round arrives about every fifth frame.
        topUpBank += dt * Magazine / ReloadSeconds;
        var rounds = (int)topUpBank;
        if (rounds <= 0)
        {
            return;
        }
        // Only the whole rounds are taken out of the bank. The remainder carries over to the next
        // frame.
        topUpBank -= rounds;
        ammo = Mathf.Min(Magazine, ammo + rounds);
        // A quieter click marks the moment the belt is full again.
        if (ammo == Magazine)
        {
            if (reloadClip == null)
            {
                reloadClip = ReloadSound();
            }
            if (effectAudio != null)
            {
                effectAudio.PlayOneShot(reloadClip, Plugin.Volume.Value * 0.5f);
            }
        }
    }

    /// <summary>
    /// Counts the belt change down and refills the whole belt once it passes zero.
    /// </summary>
    private void UpdateReload(float dt)
    {
        if (reloadTimer <= 0f)
        {
            return;
        }
        // Another frame still to go leaves ammo at zero, so Update keeps firing false.
        reloadTimer -= dt;
        if (reloadTimer > 0f)
        {
            return;
        }
        // Clamped so Reloading reads false and Reload01 reads 1 from this frame on.
        reloadTimer = 0f;
        ammo = Magazine;
        if (reloadClip == null)
        {
            reloadClip = ReloadSound();
        }
        if (effectAudio != null)
        {
            effectAudio.PlayOneShot(reloadClip, Plugin.Volume.Value * 0.9f);
        }
    }

    /// <summary>Two metallic clicks, made on the spot.</summary>
    private static AudioClip ReloadSound()
    {
        // One third of a second at 44.1 kHz: 14700 mono samples.
        const int rate = 44100;
        var samples = new float[rate / 3];
        for (var i = 0; i < samples.Length; i++)
        {
            // Each sample mixes noise at 0.6 and a 380 Hz tone at 0.4. The mix is shaped by two
            // decaying clicks.
            var time = (float)i / rate;
            var first = Mathf.Exp(-time * 90f);
            // The second click starts at 0.16 s and decays slightly slower than the first, at 70
            // instead of 90.
            var second = time > 0.16f ? Mathf.Exp(-(time - 0.16f) * 70f) : 0f;
            samples[i] = (UnityEngine.Random.Range(-1f, 1f) * 0.6f + Mathf.Sin(time * 2f * Mathf.PI * 380f) * 0.4f) * (first + second) * 0.8f;
        }
        // Built as a mono clip that is not streamed, then filled from the array.
        var clip = AudioClip.Create("JetCheat reload", samples.Length, 1, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }

    internal int TreesBroken => treesBroken;
    internal float Health => health;
    internal float Speed => speed;

    /// <summary>
    /// Screen position of the aim point in GUI coordinates. GUI y runs downward, hence 1 - y. With
    /// no camera it falls back to the screen centre.
    /// </summary>
    internal Vector2 CrosshairScreen
    {
        get
        {
            if (cam == null)
            {
                return new Vector2(Screen.width / 2f, Screen.height / 2f);
            }
            var point = cam.WorldToViewportPoint(aimPoint);
            return new Vector2(point.x * Screen.width, (1f - point.y) * Screen.height);
        }
    }

    /// <summary>Takes hits from another jet; false if this one cannot be hit right now.</summary>
    internal bool TakeHits(ulong shooter, int hits)
    {
        // Hits only count in free flight. During a take-off, jump or landing it returns false, and
        // no damage is taken.
        if (!flying || jet == null || launching || warping || landing)
        {
            return false;
        }
        // Example: with 10 hits to shoot down, each hit removes 0.1. The Max(1, ...) keeps a zero
        // or negative setting from dividing by zero.
        health -= (float)hits / Mathf.Max(1, Plugin.JetHitsToShootDown.Value);
        shake = Mathf.Max(shake, 0.35f);
        if (health <= 0f)
        {
            // Health at or below zero brings the jet down at once, crediting the shooter.
            ShotDown(shooter);
        }
        return true;
    }

    /// <summary>
    /// Reports the loss, destroys the jet, restores the view and puts the pilot under a chute 4 m
    /// above the wreck point. The chute drifts on with half the jet's velocity.
    /// </summary>
    private void ShotDown(ulong killer)
    {
        // Position, seat and velocity are read before the model is destroyed, because jet is
        // cleared below.
        var point = jet.position;
        var seat = point + Vector3.up * 4f;
        var carry = jet.forward * speed;
        var me = Net.LocalId;
        // The network message and the dogfight score are both sent before the jet is removed.
        if (Net.Instance != null)
        {
            Net.Instance.SendDown(me, killer);
        }
        if (Dogfight.Instance != null)
        {
            Dogfight.Instance.OnDown(me, killer);
        }
        model.Destroy();
        model = null;
        jet = null;

        // LeaveJet restores the camera and body first. StartChute then teleports the player to the
        // seat.
        LeaveJet();
        StartChute(seat, carry);

        Effects.Instance.BigExplosion(point, false);
        Plugin.Log.LogInfo("Jet shot down.");
    }

    /// <summary>
    /// Console eject. It does nothing during the take-off or when no jet exists, the same as the
    /// guards on the menu toggle.
    /// </summary>
    internal void TestEject()
    {
        if (flying && !launching && jet != null)
        {
            Eject();
        }
    }

    /// <summary>
    /// World position of the falling wreck, or zero when there is none.
    /// </summary>
    internal Vector3 WreckPosition => wreck == null || wreck.Root == null ? Vector3.zero : wreck.Root.transform.position;

    /// <summary>
    /// Applies a bullet landing at the given point, aimed straight down, while flying.
    /// </summary>
    internal void TestBlast(Vector3 point)
    {
        if (flying)
        {
            Splash(point, Vector3.down);
        }
    }

    /// <summary>
    /// Credits hits on the dummy jet to the dogfight scoring, as if bullets had struck it.
    /// </summary>
    internal void TestHits(int hits)
    {
        if (Dogfight.Instance != null)
        {
            Dogfight.Instance.OnHit(RemoteJets.DummyId, hits);
        }
    }

    /// <summary>
    /// False when no instance exists, so callers need no null check.
    /// </summary>
    internal static bool Flying => Instance != null && Instance.flying;
    internal static bool Parachuting => Instance != null && Instance.chute != null;

    /// <summary>Dips the view after a parachute landing, then eases it back.</summary>
    private void UpdateLandingDip(float dt)
    {
        // The dip moves the gameplay camera's local position and puts it back at the end.
        if (player == null || player.gameplayCamera == null)
        {
            return;
        }
        var camera = player.gameplayCamera.transform;

        // When the dip is over, or a flight has started, the saved position is put back once and
        // dipping is cleared.
        if (landingDip <= 0f || flying)
        {
            if (dipping)
            {
                camera.localPosition = dipBase;
                dipping = false;
            }
            return;
        }

        // The rest position is saved on the first frame of a dip only.
        if (!dipping)
        {
            dipBase = camera.localPosition;
            dipping = true;
        }
        landingDip -= dt;

        // Down, then slowly back up.
        var t = 1f - Mathf.Clamp01(landingDip / LandingDipTime);
        var ease = t < 0.25f ? Mathf.Sin(t / 0.25f * Mathf.PI * 0.5f) : Mathf.Cos((t - 0.25f) / 0.75f * Mathf.PI * 0.5f);
        camera.localPosition = dipBase - Vector3.up * (ease * landingDepth);
    }

    /// <summary>Keeps fall damage away for a moment after landing.</summary>
    private void ProtectLanding()
    {
        // Called every frame until protectUntil while no chute is out. It caps how fast the player
        // is falling and clears the fall-damage flag.
        if (player == null)
        {
            return;
        }
        // Keeps the fall values no more negative than -6, whatever height the drop started from.
        player.fallValue = Mathf.Max(player.fallValue, -6f);
        player.fallValueUncapped = Mathf.Max(player.fallValueUncapped, -6f);
        player.takingFallDamage = false;
    }

    /// <summary>Drops the abandoned jet, spinning, until it hits something or has fallen too long.</summary>
    private void UpdateWreck(float dt)
    {
        // Moves the wreck by its own velocity under 9.8 m/s² gravity. It sweeps a sphere along
        // each step and explodes on contact or after 25 s.
        if (wreck == null)
        {
            return;
        }
        // The wreck's root was destroyed elsewhere, so only the reference is dropped.
        if (wreck.Root == null)
        {
            wreck = null;
            return;
        }

        wreckAge += dt;
        var at = wreck.Root.transform;
        wreckVelocity += Vector3.down * 9.8f * dt;
        var step = wreckVelocity * dt;

        // The sphere is 1.3 m in radius and is swept over this frame's step plus 0.5 m of margin.
        var hit = Physics.SphereCast(at.position, 1.3f, step.normalized, out var surface, step.magnitude + 0.5f, environmentMask, QueryTriggerInteraction.Ignore);
        if (hit || wreckAge > 25f)
        {
            // A hit at distance zero means the sphere started inside a collider. That hit point is
            // not used; the wreck's own position is used instead.
            var point = hit && surface.distance > 0f ? surface.point : at.position;
            Effects.Instance.BigExplosion(point);
            // Its smoke is let go before the model is destroyed, so it can fade where it is.
            Effects.LetGo(wreckSmoke);
            wreck.Destroy();
            wreck = null;
            return;
        }

        // The nose follows the velocity, and the up vector spins around it at 140 degrees a
        // second, which reads as a tumble.
        at.position += step;
        var down = wreckVelocity.normalized;
        at.rotation = Quaternion.LookRotation(down, Quaternion.AngleAxis(wreckAge * 140f, down) * Vector3.up);

        // Puffs every 0.05 s, 5.5 m behind the nose, only when no wreck smoke was made.
        if (wreckSmoke == null || wreckSmoke.Count == 0)
        {
            wreckPuff -= dt;
            if (wreckPuff <= 0f)
            {
                wreckPuff = 0.05f;
                Effects.Instance.Puff(at.TransformPoint(0f, 0f, -5.5f), true);
            }
        }
    }

    /// <summary>
    /// Wraps the frame's work in a timing sample for Perf.
    /// </summary>
    private void Update()
    {
        var sample = Perf.Now;
        UpdateTimed();
        Perf.Add(Perf.Jet, sample);
    }

    /// <summary>
    /// Runs the landing guard, wreck and chute every frame, even without a jet. The flight steps
    /// only run while flying and valid.
    /// </summary>
    private void UpdateTimed()
    {
        var dt = Time.deltaTime;
        // Fall protection is not applied while a chute is still out, since SlowFall manages
        // falling then.
        if (protectUntil > Time.time && chute == null)
        {
            ProtectLanding();
        }
        // The wreck and the chute keep updating after the pilot has left the jet.
        UpdateWreck(dt);
        UpdateChute(dt);

        // No jet and no chute, so the distant sky is not needed any more.
        if (!flying && chute == null && sky != null)
        {
            // The far plane goes back to the value saved before the sky stretched it.
            if (player != null && player.gameplayCamera != null)
            {
                player.gameplayCamera.farClipPlane = camFar;
            }
            sky.Destroy();
            sky = null;
        }

        // Without a flight, only the parked jet and its boarding prompt are looked after.
        if (!flying)
        {
            UpdateParked();
            return;
        }

        // The player died, the jet or camera is gone, or the local player changed. Everything is
        // torn down without a chute.
        if (!StillValid())
        {
            Abort();
            return;
        }

        // A paused frame does nothing, which also keeps the mouse rate in Fly from dividing by
        // zero.
        if (dt <= 0f)
        {
            return;
        }

        // Keys and mouse count only while the game window is focused and neither the cheat menu
        // nor the quick menu is open.
        var focused = Application.isFocused
            && !CheatMenu.IsOpen
            && (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen);
        // Under console control both stay null, so only the Test fields act.
        var keyboard = focused && !TestControl ? Keyboard.current : null;
        var mouse = focused && !TestControl ? Mouse.current : null;

        // E swaps the view. During the take-off the model keeps its outside look, and the choice
        // is applied when the launch ends.
        if (keyboard?.eKey.wasPressedThisFrame == true)
        {
            firstPerson = !firstPerson;
            if (!launching)
            {
                model.SetView(firstPerson);
            }
        }

        // During a jump only the effects run, on unscaled time. The player is held in the ship,
        // and there is no steering, firing, aiming or instrument update.
        if (warping)
        {
            // The engine screams and the world goes dark until the new one is ready to be seen.
            warpTime += Time.unscaledDeltaTime;
            firing = false;
            boosting = true;
            KeepPlayerInShip();
            UpdateEffects(Time.unscaledDeltaTime);
            return;
        }

        // Low and slow is a landing, anywhere. Otherwise the same key jumps to the moon under the crosshair.
        if (keyboard?.rKey.wasPressedThisFrame == true && !launching && !landing)
        {
            // R lands when the jet is low and slow. Otherwise it asks for a jump to the moon the
            // crosshair is over, if one is there.
            if (LowAndSlow())
            {
                StartLanding();
            }
            else if (sky != null)
            {
                // The direction runs from the camera through the aim point, matching the label
                // drawn by Crosshair.
                var level = sky.LevelAt(viewPosition, (aimPoint - viewPosition).normalized);
                if (level != null)
                {
                    // A non-null reply is the reason the jump was refused, shown as a flash.
                    var failed = Jump.Instance.Request(level);
                    if (failed != null)
                    {
                        Flash(failed);
                    }
                }
            }
        }

        // A landing replaces flight for the frame. Once Park has run, flying is false, jet is
        // null, and the rest must not run.
        if (landing)
        {
            LandStep(dt);
            if (!flying)
            {
                return;
            }
            UpdateEffects(dt);
            KeepPlayerInJet();
            UpdateInstruments(dt);
            return;
        }

        if (launching)
        {
            // The take-off moves the jet itself. Aiming, guns and effects still run below.
            Launch(dt);
        }
        else if (!Fly(dt, keyboard, mouse))
        {
            return;
        }

        // Aim runs before Guns, so new bullets head to this frame's aim point.
        Aim();
        UpdateReload(dt);
        // Console control drives the trigger directly.
        var trigger = TestControl ? TestFire : mouse?.rightButton.isPressed == true;
        // Top-up is updated whether or not the guns can fire, so holding the trigger during a
        // reload still resets the idle time.
        TopUp(trigger, dt);

        // Nothing to fire with while launching, reloading or out of ammo.
        firing = !launching && reloadTimer <= 0f && ammo > 0 && trigger;

        // The cockpit's throttle lever follows W and S, or the speed when neither is held.
        var throttleUp = TestControl ? TestThrottle > 0 : keyboard?.wKey.isPressed == true;
        // The lever goes to full with W, idle with S, and otherwise rests between 0.15 and 0.85 by
        // speed.
        var throttleDown = TestControl ? TestThrottle < 0 : keyboard?.sKey.isPressed == true;
        // Worked example: with no key held at half speed, the target is 0.15 + 0.5 × 0.7 = 0.5.
        var target = throttleUp ? 1f : throttleDown ? 0f : 0.15f + Speed01() * 0.7f;
        // Eased at rate 7. At 60 frames a second that closes about 11% of the gap each frame.
        lever = Mathf.Lerp(lever, target, 1f - Mathf.Exp(-7f * dt));

        Guns(dt);
        UpdateBullets(dt);
        UpdateEffects(dt);
        KeepPlayerInJet();
        UpdateInstruments(dt);
        // Shake drains at 2 a second, so a full jolt of 1 is gone in half a second.
        shake = Mathf.Max(0f, shake - dt * 2f);
    }

    /// <summary>
    /// True only while the local player is alive, still the network's local controller, and both
    /// the jet and camera exist.
    /// </summary>
    private bool StillValid()
    {
        var network = GameNetworkManager.Instance;
        return player != null
            && !player.isPlayerDead
            && jet != null
            && cam != null
            && network != null
            && network.localPlayerController == player;
    }

    /// <summary>
    /// Runs the scripted take-off. The jet spools and shakes in place, lifts off, climbs with a
    /// roll, then eases toward level before handing over to free flight at LaunchEnd.
    /// </summary>
    private void Launch(float dt)
    {
        launchTime += dt;
        var t = launchTime;

        // Pitch in Euler degrees. Negative values raise the nose.
        float nose;
        var roll = 0f;
        // The ground phase: the jet stays at zero speed, anchored to launchFrom.
        if (t < SpoolEnd)
        {
            // Sitting on the ground, pipes turning, nothing moving yet.
            var spool = t / SpoolEnd;
            // The nose bobs from -8 to -10 and back once over the spool.
            nose = -8f + Mathf.Sin(spool * Mathf.PI) * 2f;
            speed = 0f;
            // The afterburner comes on after 55% of the spool.
            boosting = spool > 0.55f;
            // Shake grows with the square of the spool, from 0.1 to 0.7.
            shake = Mathf.Max(shake, 0.1f + spool * spool * 0.6f);

            // Anchored at the start, shaking in place.
            var intensity = 0.010f + spool * 0.040f;
            // It settles 0.12 m by the end of the spool and jitters randomly by 0.01 to 0.05 m.
            jet.position = launchFrom + Vector3.down * (Mathf.Sin(spool * Mathf.PI * 0.5f) * 0.12f) + UnityEngine.Random.insideUnitSphere * intensity;
        }
        else
        {
            var sinceLiftOff = t - SpoolEnd;
            // Nose up hard, then over towards level flight, rolling once on the way.
            var climb = Smoother(sinceLiftOff / ClimbTime);
            // The pitch-over starts at PitchOverStart and lasts SpoolEnd seconds. Smoother holds
            // it at 0 before that.
            var pitchOver = Smoother((t - PitchOverStart) / SpoolEnd);
            // Worked example: 1 s after lift-off the nose has reached -80 (climb = 1). From 3.3 s
            // it eases to -14 by 4.6 s.
            nose = Mathf.Lerp(Mathf.Lerp(-8f, LaunchClimb, climb), LaunchLevel, pitchOver);
            // Roll stays 0 for the first 0.55 s after lift-off, then makes one full turn over 1.25
            // s.
            roll = LaunchRoll * Smoother((sinceLiftOff - 0.55f) / LaunchRollTime);

            // Speed eases from 3 to 78 m/s over 2.4 s after lift-off.
            speed = Mathf.Lerp(3f, 78f, Smoother(sinceLiftOff / 2.4f));
            boosting = true;
            // An extra shake burst fades over the first 0.35 s after lift-off. Shake is reduced
            // again during the pitch-over.
            var thrust = sinceLiftOff < 0.35f ? 1f - sinceLiftOff / 0.35f : 0f;
            shake = Mathf.Max(shake, 0.25f + thrust * 0.9f - pitchOver * 0.25f);

            // The field of view kick is set only once, on the first frame past the spool.
            if (!liftedOff)
            {
                liftedOff = true;
                fovKick = 1f;
            }
        }

        // The kick fades from 1 to 0 in 0.625 s.
        fovKick = Mathf.MoveTowards(fovKick, 0f, dt * 1.6f);

        // The rotation is rebuilt from scratch each frame: heading, then pitch, then roll, with no
        // leftover drift.
        jet.rotation = launchYaw * Quaternion.Euler(nose, 0f, 0f) * Quaternion.Euler(0f, 0f, roll);
        // Movement starts only after the spool, along the nose as it is this frame.
        if (t >= SpoolEnd)
        {
            jet.position += jet.forward * speed * dt;
        }

        // Two bangs on the ground: one as the engine starts, one at lift-off. Without the blast effect, dust instead.
        if (groundLaunch)
        {
            // The first blast comes 0.25 s into the spool and the second at lift-off. A failed
            // blast sets blasts to -1, which stops both.
            if (blasts == 0 && t > 0.25f)
            {
                Blast(groundStart, ref blasts);
            }
            if (blasts == 1 && t > SpoolEnd)
            {
                Blast(groundStart, ref blasts);
            }
            // Without the blast effect, dust is thrown up every 0.06 s until 2.3 s into the
            // launch.
            if (blasts < 0 && t < 2.3f)
            {
                dustTimer -= dt;
                if (dustTimer <= 0f)
                {
                    dustTimer = 0.06f;
                    Effects.Instance.Dust(groundStart);
                }
            }
        }

        // Smoke starts at 0.78 s and is thick until 2 s. After that the trail is thinner.
        if (t >= SmokeStart)
        {
            SmokeTrail(true, dt, t < 2f);
        }

        // Hand-over to flight: the view is applied, smoke stops, and speed is at least 65 m/s.
        if (t >= LaunchEnd)
        {
            launching = false;
            speed = Mathf.Max(speed, 65f);
            model.SetView(firstPerson);
            SmokeTrail(false, dt, false);
            // In the cockpit view the screen starts black and clears. OnGUITimed fades launchFade
            // back out.
            if (firstPerson)
            {
                launchFade = 1f;
            }
        }
    }

    /// <summary>
    /// Quintic ease 6x⁵ - 15x⁴ + 10x³, with x clamped to 0..1. Worked example: x = 0.5 gives 0.125
    /// × 4 = 0.5. Times before or after a span hold at 0 or 1.
    /// </summary>
    private static float Smoother(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * x * (x * (x * 6f - 15f) + 10f);
    }

    /// <summary>
    /// A successful blast counts up. A failed one sets the count to -1, which blocks further blasts
    /// and turns on the dust fallback.
    /// </summary>
    private void Blast(Vector3 ground, ref int count)
    {
        count = Effects.Instance.GroundBlast(ground) ? count + 1 : -1;
    }

    /// <summary>
    /// Smoke from the tail while it is building up speed. If the effect
    /// is not available, small puffs in the same place so the take-off still reads.
    /// </summary>
    /// <param name="on">Whether to be making smoke.</param>
    /// <param name="dt">Seconds since the last frame.</param>
    /// <param name="thick">More of it, for the parts of the take-off that should read as the engine working.</param>
    private void SmokeTrail(bool on, float dt, bool thick)
    {
        // The trail is made on first use. A child named JetGameSmoke on the model is used if
        // present; otherwise a trail is made 6.2 m behind.
        if (trail == null)
        {
            if (on && model != null)
            {
                var built = model.Root.transform.Find("JetGameSmoke");
                trail = built != null ? built.GetComponent<ParticleSystem>() : Effects.Instance.MakeTrail(model.Root.transform, new Vector3(0f, 0f, -6.2f));
            }
        }
        // Without a particle trail, puffs are left every 0.035 s, 6.5 m behind the nose.
        if (trail == null)
        {
            if (!on)
            {
                return;
            }
            puffTimer -= dt;
            if (puffTimer <= 0f)
            {
                puffTimer = 0.035f;
                Effects.Instance.Puff(jet.TransformPoint(0f, 0f, -6.5f), thick);
            }
            return;
        }

        // Left to bleed away: real smoke thins out rather than stopping on a line.
        if (on && !trail.isEmitting)
        {
            // Play is only called when the trail is not already emitting, so an active trail is
            // not restarted each frame.
            trail.Play(true);
        }
        if (!on && trail.isEmitting)
        {
            // StopEmitting leaves the existing particles to finish their lives.
            trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>
    /// Steers, throttles and moves the jet for one frame. It returns false after a crash, when the
    /// jet no longer exists.
    /// </summary>
    private bool Fly(float dt, Keyboard keyboard, Mouse mouse)
    {
        // Under console control the given turn is used as is. A mouse, when present, replaces it.
        var turn = TestControl ? TestTurn : Vector2.zero;
        if (mouse != null)
        {
            // How far the mouse moved this frame, as a turn rate, capped.
            var mouseDelta = mouse.delta.ReadValue();
            var rate = Plugin.MouseSensitivity.Value;
            var vertical = Plugin.InvertMouse.Value ? mouseDelta.y : -mouseDelta.y;
            // Dividing by dt turns this frame's mouse movement into a rate. Worked example: 20 px
            // × 0.1 sensitivity at 60 fps gives 2 × 60 = 120 degrees a second, inside the 200 cap.
            turn = new Vector2(mouseDelta.x * rate, vertical * rate) / dt;
            turn = Vector2.ClampMagnitude(turn, TurnRateLimit);
        }
        // Eased in and out, so the jet banks into a slight arc instead of
        // snapping between its two fastest speeds.
        turnRate = Vector2.Lerp(turnRate, turn, 1f - Mathf.Exp(-14f * dt));

        var roll = 0f;
        // The console's roll is taken as given.
        if (TestControl)
        {
            // Console roll is clamped to one full key's worth. Keys pressed at the same time add
            // to it.
            roll = Mathf.Clamp(TestRoll, -1f, 1f);
        }

        // A adds +1 and D adds -1, so holding both cancels out.
        if (keyboard != null)
        {
            if (keyboard.aKey.isPressed)
            {
                roll += 1f;
            }
            if (keyboard.dKey.isPressed)
            {
                roll -= 1f;
            }
        }
        // Eased at rate 8, a little softer than the turn.
        rollRate = Mathf.Lerp(rollRate, roll * RollRate, 1f - Mathf.Exp(-8f * dt));

        // Applied in the jet's own frame: pitch about its right axis, yaw about its up axis, roll
        // about its nose. That is why a banked jet turns along its bank.
        jet.rotation *= Quaternion.Euler(
            turnRate.y * dt,
            turnRate.x * dt,
            rollRate * dt);

        // Under console control throttle comes from TestThrottle; otherwise from W. It also drives
        // the afterburner effects.
        boosting = TestControl ? TestThrottle > 0 : keyboard?.wKey.isPressed == true;
        if (boosting)
        {
            speed += Throttle * dt;
        }
        if (TestControl ? TestThrottle < 0 : keyboard?.sKey.isPressed == true)
        {
            speed -= Throttle * dt;
        }
        // The upper limit is kept at least 1 above the minimum, so the range stays valid if the
        // settings cross.
        speed = Mathf.Clamp(speed, Plugin.MinSpeed.Value, Mathf.Max(Plugin.MinSpeed.Value + 1f, Plugin.MaxSpeed.Value));

        var move = jet.forward * speed * dt;

        // A sphere along the flight path rather than a single point, so the jet's bulk counts.
        if (Physics.SphereCast(jet.position, 1.3f, jet.forward, out var surface, move.magnitude + 0.6f, environmentMask, QueryTriggerInteraction.Ignore))
        {
            // A hit at distance zero means the sphere started inside a collider. The crash then
            // happens at the jet's own position.
            Crash(surface.distance > 0f ? surface.point : jet.position);
            return false;
        }

        jet.position += move;
        return true;
    }

    /// <summary>Until when an on-screen flash shows, and what it says.</summary>
    private string flashText;
    /// <summary>
    /// An unscaled time limit, so the message still expires while the game is paused or slowed.
    /// </summary>
    private float flashUntil;
    /// <summary>Puts a message on screen near the crosshair for a few seconds.</summary>
    private void Flash(string text)
    {
        // Only one message shows at a time. A new flash replaces the old one and restarts the 2.5
        // s.
        flashText = text;
        flashUntil = Time.unscaledTime + 2.5f;
    }

    /// <summary>
    /// Enters the jump state. The current sky is dropped and the held item is shown again while the
    /// player waits in the ship.
    /// </summary>
    internal void BeginWarp(string target)
    {
        if (!flying)
        {
            return;
        }
        // Update's warp branch takes over from the next frame.
        warping = true;
        warpTime = 0f;
        warpTarget = target;
        // The trigger is released so a console shot does not carry on after the jump.
        TestFire = false;
        // The distant sky belongs to the moon being left.
        if (sky != null) sky.Destroy();
        sky = null;
        ShowItem(null);
    }

    /// <summary>
    /// Places the jet on the new moon. The ship position becomes the ground reference, and a new
    /// sky and the arrival fade are started.
    /// </summary>
    internal void EndWarp(Vector3 position, Quaternion rotation, Vector3 ship)
    {
        warping = false;
        if (!flying || jet == null)
        {
            return;
        }

        groundStart = ship;
        // Only the heading of the given rotation is kept, for later flight and the Facing readout.
        launchYaw = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
        // TestPose also resets the turn rates and snaps the chase camera to the new pose.
        TestPose(position, rotation, 70f);
        // KeepPlayerInShip set these flags every frame during the jump. Here they are cleared for
        // open flight.
        player.isInHangarShipRoom = false;
        player.isInElevator = false;
        player.isInsideFactory = false;

        if (sky != null)
        {
            sky.Destroy();
        }
        // The new sky is measured from the new ground height.
        sky = new HighSky(groundStart.y, cam);
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.HideHUD(true);
        }
        shake = 1f;
        // The star lines fade out over 1.2 s, drawn by OnGUITimed.
        warpFadeOut = 1f;
        Flash("ARRIVED");
    }

    /// <summary>
    /// Returns to normal flight where the jet was. The sky is rebuilt only if the jump had removed
    /// it.
    /// </summary>
    internal void CancelWarp()
    {
        warping = false;
        if (!flying || jet == null)
        {
            return;
        }
        // The ship flags set during the wait are cleared again.
        player.isInHangarShipRoom = false;
        player.isInElevator = false;
        if (sky == null)
        {
            sky = new HighSky(groundStart.y, cam);
        }
        Flash("JUMP STOPPED");
    }

    /// <summary>
    /// A repeatable scatter value from 0 up to 1. The same index and seed always give the same
    /// result, so each star line keeps its angle and speed from frame to frame.
    /// </summary>
    private static float Scatter(int index, float seed)
    {
        var v = Mathf.Sin(index * 12.9898f + seed * 78.233f) * 43758.5453f;
        return v - Mathf.Floor(v);
    }

    /// <summary>
    /// A warp has no motion to look at, so star lines do it instead - flung outward from the middle, growing as they go - over a dark screen.
    /// </summary>
    private void WarpOverlay(float fade, bool showText)
    {
        // During the fade-out after arriving, Update no longer advances warpTime, so this call
        // does it itself.
        if (!showText)
        {
            warpTime += Time.unscaledDeltaTime;
        }

        var center = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // Half the screen diagonal: the farthest a line can reach from the centre.
        var span = Mathf.Sqrt(center.x * center.x + center.y * center.y);
        var old = GUI.color;

        // Dark blue cover, as opaque as the fade.
        GUI.color = new Color(0.02f, 0.03f, 0.08f, fade);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Gfx.White);

        var matrix = GUI.matrix;
        var thin = Mathf.Max(2f, Screen.height / 420f);
        const int count = 260;

        for (var line = 0; line < count; line++)
        {
            var angle = Scatter(line, 1.7f) * 360f;
            var speed = 0.5f + Scatter(line, 5.3f) * 0.9f;
            // Each line's place along its path, from 0 to 1. It wraps around, so lines restart
            // from the middle.
            var head = Mathf.Repeat(Scatter(line, 9.1f) + warpTime * speed, 1f);

            // Tight in the middle, longer and brighter towards the edge.
            var near = (0.04f + head * head) * span;
            // Worked example: at head = 0.5 a line starts 0.29 of the half diagonal out and is
            // about a quarter of it long, at full fade.
            var length = Mathf.Lerp(20f, span * 0.45f, head) * fade;
            var radians = angle * Mathf.Deg2Rad;
            var outward = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
            // The midpoint is the pivot, so rotating by the angle lines the bar up with its
            // outward direction.
            var mid = center + outward * (near + length / 2f);

            // The matrix is global, so it is reset before each line is turned.
            GUI.matrix = matrix;
            GUIUtility.RotateAroundPivot(angle, mid);
            GUI.color = Color.Lerp(new Color(0.45f, 0.65f, 1f, 0.15f), new Color(0.95f, 0.97f, 1f, 1f), head)
                * new Color(1f, 1f, 1f, fade);
            // The line gets thicker as it moves out, from 0.6 to 1.6 times the base width.
            GUI.DrawTexture(new Rect(mid.x - length / 2f, mid.y - thin / 2f, length, thin * (0.6f + head)), Gfx.White);
        }

        // The GUI matrix is put back before the text, and the colour after it.
        GUI.matrix = matrix;
        if (showText)
        {
            GUI.color = new Color(0.45f, 1f, 0.55f, fade);
            // The style object is shared, so its alignment is set again before every use.
            Style().alignment = TextAnchor.MiddleCenter;
            var status = Jump.Status;
            Pixel.Label(new Rect(0f, Screen.height * 0.45f, Screen.width, 40f), "JUMPING TO " + (warpTarget ?? "").ToUpperInvariant(), Style());
            if (status != null)
            {
                Pixel.Label(new Rect(0f, Screen.height * 0.45f + 40f, Screen.width, 40f), status, Style());
            }
        }
        GUI.color = old;
    }

    /// <summary>
    /// Sets the shared instance and adds the three looping sources and the one-shot source to this
    /// object.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        engineAudio = Loop();
        afterburnerAudio = Loop();
        windAudio = Loop();
        effectAudio = gameObject.AddComponent<AudioSource>();
        // A spatial blend of 0 plays the sound flat, at the same level wherever the listener is.
        effectAudio.spatialBlend = 0f;
        effectAudio.playOnAwake = false;
    }

    // The jet left standing after a landing. Not the same as `jet`, which is the one you are in.
    internal Transform ParkedTransform => parked == null || parked.Root == null ? null : parked.Root.transform;

    /// <summary>Low and slow, and not launching or jumping.</summary>
    private bool LowAndSlow()
        => flying && !launching && !warping && state.Altitude < LandAltitude && speed <= LandSpeed;

    /// <summary>
    /// Picks a spot among twelve, 0 to 36 m ahead and up to 14 m to either side. Each is cast down
    /// from 10 m above, up to 80 m. The flattest clear spot wins.
    /// </summary>
    private void StartLanding()
    {
        // A grid of spots ahead of the nose and to either side; the flattest clear one wins.
        var level = Vector3.ProjectOnPlane(jet.forward, Vector3.up);
        var heading = level.normalized;
        // With the nose almost straight up or down, the level heading is taken from the jet's up
        // direction instead.
        if (heading.sqrMagnitude < 0.01f)
        {
            level = Vector3.ProjectOnPlane(jet.up, Vector3.up);
            heading = level.normalized;
        }
        // Points to the right of the heading, for the sideways offsets.
        var side = Vector3.Cross(Vector3.up, heading);

        var found = false;
        var grounded = false;
        var best = default(RaycastHit);
        var forwards = new[] { 0f, 12f, 24f, 36f };
        var aside = new[] { 0f, -14f, 14f };
        // Spots are tried nearest first and centre first within each row, which matters for ties
        // below.
        foreach (var step in forwards)
        foreach (var along in aside)
        {
            var origin = jet.position + heading * step + side * along + Vector3.up * 10f;
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 80f, environmentMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            // Any ground hit at all, even a rejected one, changes the message to no clear spot.
            grounded = true;
            // Too steep to set down on.
            if (hit.normal.y < 0.7f) continue;
            // A direct hit on a tree is skipped.
            if (hit.collider.gameObject.layer == TreeLayer && Trees.IsTree(hit.collider))
            {
                continue;
            }
            // Any tree within 7 m of a point 2 m above the spot rules it out.
            if (Trees.AnyNear(hit.point + Vector3.up * 2f, 7f))
            {
                continue;
            }
            // A later spot replaces the best one only when its slope is more than 0.03 flatter, so
            // near ties keep the earlier, nearer spot.
            if (!found || hit.normal.y > best.normal.y + 0.03f)
            {
                best = hit;
            }
            found = true;
        }

        if (!found)
        {
            // No landing starts. The flash says whether there was no ground or only unsuitable
            // ground.
            Flash(grounded ? "NO CLEAR SPOT TO LAND" : "NO GROUND BELOW");
            return;
        }

        landing = true;
        landTime = 0f;
        blasts = 0;
        landStartSpeed = speed;
        landFrom = jet.position;
        // The jet comes to rest GroundOffset above the chosen point.
        landTo = best.point + Vector3.up * GroundOffset;
        landTurnFrom = jet.rotation;
        // The final rotation keeps the heading laid along the slope, with the jet's up along the
        // ground normal.
        landTurnTo = Quaternion.LookRotation(Vector3.ProjectOnPlane(heading, best.normal), best.normal);
        Flash("LANDING");
    }

    private void LandStep(float dt)
    {
        // Moves the jet from landFrom to landTo over LandTime. It slows, turns onto the slope,
        // fires one ground blast or dust, and parks at the end.
        landTime += dt / LandTime;
        var x = Mathf.Clamp01(landTime);
        // Eases out, so the speed is gone by the time it touches down.
        var move = 1f - (1f - x) * (1f - x);
        // Ease-out: worked example at x = 0.5, move = 0.75, so most of the distance is covered
        // early.
        jet.position = Vector3.Lerp(landFrom, landTo, move);
        // The rotation follows a smooth step on progress, not the ease-out, so it turns more
        // evenly.
        jet.rotation = Quaternion.Slerp(landTurnFrom, landTurnTo, Mathf.SmoothStep(0f, 1f, x));
        speed = Mathf.Lerp(landStartSpeed, 0f, move);
        boosting = false;
        firing = false;
        // A light shake marks the last 15% as touchdown.
        shake = Mathf.Max(shake, x > 0.85f ? 0.25f : 0f);

        SmokeTrail(x < LandSmoke, dt, false);

        // One blast at 70% progress, thrown back from the ground point. A failure sets -1 and
        // switches to dust.
        if (blasts == 0 && x > 0.7f)
        {
            // Thrown back behind the jet.
            var lateral = Vector3.ProjectOnPlane(-jet.forward, Vector3.up).normalized * 6f;
            blasts = Effects.Instance.GroundBlast(landTo - Vector3.up * GroundOffset, 2, 6f, 1.1f, lateral) ? 1 : -1;
        }
        if (blasts < 0)
        {
            landDust -= dt;
            // The dust fallback starts halfway through the landing and puffs every 0.08 s.
            if (x > 0.5f && landDust <= 0f)
            {
                landDust = 0.08f;
                Effects.Instance.Dust(landTo - Vector3.up * GroundOffset);
            }
        }

        if (x >= 1f)
        {
            // Smoke is stopped before Park hands the model over.
            SmokeTrail(false, dt, false);
            Park();
        }
    }

    /// <summary>A patch of solid ground just beside the jet to stand on, or on top of it as a last resort.</summary>
    private Vector3 StandSpot()
    {
        // Ten candidates, tried in order: the two sides at 6.5 m first, then in front and behind,
        // then farther out. The first one that passes is used.
        var offsets = new[]
        {
            -jet.right * 6.5f, jet.right * 6.5f,
            -jet.forward * 9f, jet.forward * 9f,
            -jet.right * 9f - jet.forward * 6f, jet.right * 9f - jet.forward * 6f,
            -jet.right * StandAside, jet.right * StandAside,
            -jet.forward * 13f,
            -jet.right * 14f + jet.forward * 6f,
        };
        // Trees are included in the mask so a hit on one is seen and rejected, not passed through.
        var mask = environmentMask | 1 << TreeLayer;
        // Why a spot failed, so the log says something when the teleport ends up looking random.
        var why = new StringBuilder();
        foreach (var offset in offsets)
        {
            var away = offset;
            // The offsets are levelled, so a tilted jet does not push the candidates up or down.
            away.y = 0f;
            // Cast down from 3 m above the jet's height, up to 20 m.
            var origin = jet.position + away + Vector3.up * 3f;
            if (!Physics.Raycast(origin, Vector3.down, out var hit, 20f, mask, QueryTriggerInteraction.Ignore))
            {
                why.Append(" [no ground]");
                continue;
            }
            // Not on the jet itself, a tree or a steep slope.
            if (hit.collider == parkedCollider || hit.collider.gameObject.layer == TreeLayer || hit.normal.y < 0.6f)
            {
                // The reason is collected for the log line printed if no spot passes.
                why.Append($" [lands on {hit.collider.name} layer {LayerMask.LayerToName(hit.collider.gameObject.layer)} slope {hit.normal.y:0.00}]");
                continue;
            }
            // Room for a standing player above the spot.
            var foot = hit.point + Vector3.up * 0.3f;
            // A 0.5 m capsule from 0.8 to 2.2 m above the ground. Any collider other than the jet
            // box or this ground blocks the spot.
            Collider standHit = null;
            foreach (var c in Physics.OverlapCapsule(foot + Vector3.up * 0.5f, foot + Vector3.up * 1.9f, 0.5f, mask, QueryTriggerInteraction.Ignore))
            {
                if (c != parkedCollider && c != hit.collider) { standHit = c; break; }
            }
            if (standHit != null) { why.Append(" [blocked by " + standHit.name + " layer " + LayerMask.LayerToName(standHit.gameObject.layer) + "]"); continue; }
            // The feet go 0.3 m above the hit point.
            return foot;
        }

        Plugin.Log.LogInfo("Stand spots:" + why);
        Plugin.Log.LogInfo("No open spot next to the jet; stepping out on top of it.");
        // Last resort: 2.5 m above the jet's centre, on its box.
        return jet.position + Vector3.up * 2.5f;
    }

    /// <summary>
    /// Turns the flown jet into a parked one, gives it a collider, and steps the pilot out beside
    /// it with a short fall guard.
    /// </summary>
    private void Park()
    {
        landing = false;
        parked = model;
        model = null;

        // Folded out of sight and still: it is something standing there now, not a jet coming in.
        parked.SetView(false);
        // The engine is shut off on the model, which is kept rather than destroyed.
        parked.EngineOff();

        // A box matching the jet's body, so it can be stood on and walked into.
        parkedCollider = parked.Root.AddComponent<BoxCollider>();
        // The box is 9.5 m wide, 2.2 m high and 11.5 m long, centred slightly below and behind the
        // root.
        parkedCollider.center = new Vector3(0f, 0.1f, -0.3f);
        parkedCollider.size = new Vector3(9.5f, 2.2f, 11.5f);

        // Found while jet is still set, because StandSpot measures from it and skips the new
        // collider.
        var stand = StandSpot();

        // The jet stays behind; the pilot steps out beside it.
        jet = null;
        // The camera and body are restored only after jet is cleared, so nothing later moves the
        // jet.
        LeaveJet();
        if (player != null && !player.isPlayerDead)
        {
            // Teleported to the stand spot. Fall damage is kept off for 1.5 s by UpdateTimed.
            player.TeleportPlayer(stand, false, 0f, false, true);
            player.ResetFallGravity();
            protectUntil = Time.time + 1.5f;
        }

        Plugin.Log.LogInfo("Jet parked.");
    }

    /// <summary>Waits next to the parked jet and lets the player board it again.</summary>
    private void UpdateParked()
    {
        // Runs each frame while not flying. It drops the parked jet when the round no longer
        // allows it and boards on E within range.
        nearParked = false;
        if (parked == null)
        {
            return;
        }

        // Gone with the ship, or the round is over: nothing left to board.
        var start = StartOfRound.Instance;
        // The parked jet is removed when its root is gone, the ship phase is on, or the ship is
        // leaving.
        if (parked.Root == null || start == null || start.inShipPhase || start.shipIsLeaving)
        {
            RemoveParked();
            return;
        }

        var network = GameNetworkManager.Instance;
        var me = network != null ? network.localPlayerController : null;
        // Nothing happens for a dead player, and the prompt stays hidden.
        if (me == null || me.isPlayerDead) return;

        // Worked example: standing 8 m from the jet's root is within the 9 m board range.
        nearParked = Vector3.Distance(me.transform.position, parked.Root.transform.position) < BoardDistance;

        var keyboard = Keyboard.current;
        // E is ignored while a terminal, chat or menu is using the keyboard.
        var menuOpen = me.inTerminalMenu || me.isTypingChat
            || CheatMenu.IsOpen
            || (me.quickMenuManager != null && me.quickMenuManager.isMenuOpen);
        if (nearParked && !menuOpen && keyboard?.eKey.wasPressedThisFrame == true)
        {
            Board();
        }
    }

    /// <summary>Climbs back into the parked jet and flies it off again.</summary>
    private void Board()
    {
        // Clears the parked state, then starts a flight with the existing model. If that fails and
        // no flight started, the jet is put back as parked.
        var existing = parked;
        parked = null;
        if (parkedCollider != null)
        {
            // The box is removed so the jet's own flight and raycasts are not blocked by it.
            Destroy(parkedCollider);
        }
        parkedCollider = null;

        // Flames on again for the take-off.
        existing.SetFlames(true, 1f, 0.85f);
        string failure;
        try
        {
            // Begin returns null on success or a reason. An exception counts as FAILED.
            failure = Begin(existing);
        }
        catch (Exception error)
        {
            Plugin.Log.LogError(error);
            failure = "FAILED";
        }
        if (failure != null)
        {
            Plugin.Log.LogWarning("Could not board: " + failure);
            // Left standing where it was, unless it got into the air after all.
            if (!flying)
            {
                // The model is kept as the parked jet again unless the flight got underway.
                parked = existing;
            }
        }
    }

    /// <summary>
    /// Destroys any parked model and clears all parked state, whether or not one existed.
    /// </summary>
    private void RemoveParked()
    {
        if (parked != null)
        {
            parked.Destroy();
        }
        parked = null;
        parkedCollider = null;
        nearParked = false;
    }

    /// <summary>
    /// Draws the board prompt only while the player is near a parked jet.
    /// </summary>
    private void ParkedPrompt()
    {
        if (!nearParked || parked == null)
        {
            return;
        }
        Style().alignment = TextAnchor.MiddleCenter;
        Pixel.Label(new Rect(0f, Screen.height * 0.62f, Screen.width, 40f), "[E] BOARD JET", Style());
    }

    internal Transform JetTransform => jet;

    internal bool Boosting => boosting;
    internal bool Firing => firing;

    /// <summary>Starts a jet, or ejects from the one you are in; returns null, or why it could not.</summary>
    internal string Toggle()
    {
        // While flying, this ejects. It is refused during the take-off and during a jump.
        if (flying)
        {
            if (launching)
            {
                return "WAIT FOR TAKE-OFF";
            }
            if (warping)
            {
                return "WAIT FOR THE JUMP";
            }
            Eject();
            return null;
        }
        try
        {
            // Any parked jet is removed before a new one is built, so there is only ever one
            // parked jet at a time.
            RemoveParked();
            return Begin(null);
        }
        catch (Exception error)
        {
            Plugin.Log.LogError(error);
            // After an exception, Abort undoes whatever Begin had already changed.
            Abort();
            return "JET FAILED - SEE LOG";
        }
    }

    /// <summary>Whether a jump to another moon is under way, and where to.</summary>
    private bool warping;
    /// <summary>
    /// Read by the jump code and the menu to know a jump is in progress.
    /// </summary>
    internal bool Warping => warping;
    /// <summary>
    /// Seconds into the current jump. It drives the warp field of view and the fade of the star
    /// lines.
    /// </summary>
    private float warpTime;
    /// <summary>
    /// Name shown on the jump screen. It may be null, which shows as empty.
    /// </summary>
    private string warpTarget;
    /// <summary>
    /// Strength of the star-line fade after arrival. It falls to 0 over 1.2 s and is squared when
    /// drawn.
    /// </summary>
    private float warpFadeOut;

    internal bool Launching => launching;
    internal bool FirstPerson => firstPerson;

    internal float Pitch => state.Pitch;
    internal float Roll => state.Roll;

    internal Vector3 GroundStart => groundStart;
    internal Quaternion Facing => launchYaw;

    internal PlayerControllerB Player => player;

    /// <summary>Starts a landing from the console; returns null, or why it could not.</summary>
    internal string TestLand()
    {
        // Reports the altitude and speed when the jet is not low and slow enough to land.
        if (!LowAndSlow())
        {
            return $"not low and slow (alt {Mathf.RoundToInt(state.Altitude)}, speed {Mathf.RoundToInt(speed)})";
        }
        StartLanding();
        // StartLanding reports a failure only as a flash, so that text becomes the reason
        // returned.
        return landing ? null : flashText;
    }

    /// <summary>
    /// Ends any flight without a chute, then removes the parked jet and any open chute.
    /// </summary>
    internal void TestReset()
    {
        if (flying)
        {
            Abort();
        }
        RemoveParked();
        EndChute();
    }

    internal void TestBoard()
    {
        if (parked != null)
        {
            Board();
        }
    }

    internal bool Landing => landing;

    /// <summary>
    /// Sets the view. During the take-off only the choice is stored; it is applied at the launch's
    /// end.
    /// </summary>
    internal void TestSetView(bool pilot)
    {
        firstPerson = pilot;
        if (flying && !launching && model != null)
        {
            model.SetView(pilot);
        }
    }

    /// <summary>Puts the jet where it is asked, at this speed, with the chase camera caught up.</summary>
    internal void TestPose(Vector3 position, Quaternion rotation, float newSpeed)
    {
        // Moves and turns the jet directly and clears the turn and roll rates. It does nothing
        // without a jet.
        if (!flying || jet == null)
        {
            return;
        }
        jet.position = position;
        jet.rotation = rotation;
        speed = newSpeed;
        turnRate = Vector2.zero;
        rollRate = 0f;
        // Matches the chase target used by LateUpdate, so the chase camera does not sweep across
        // from the old pose.
        chasePosition = position - rotation * Vector3.forward * 17f + rotation * Vector3.up * 4.5f;
        chaseUp = rotation * Vector3.up;
    }

    /// <summary>Where the distant moon with this index is seen from the jet, and its name.</summary>
    internal bool TestMoon(int index, out Vector3 direction, out string name)
    {
        // The outputs stay zero and null when there is no sky.
        direction = Vector3.zero;
        name = null;
        return sky != null && sky.DistantMoon(index, out direction, out name);
    }

    /// <summary>Lists the cameras, the renderers close to the view and the root canvases.</summary>
    internal string ViewScan()
    {
        // A debugging report, only while flying: every camera, up to 25 nearby renderers, and the
        // active root canvases.
        if (!flying || cam == null) { return "view scan: not flying"; }
        var text = new StringBuilder("view scan:");
        foreach (var camera in Camera.allCameras)
        {
            text.Append($"\n    camera {Path(camera.transform)} depth {camera.depth} mask {camera.cullingMask}{(camera.targetTexture != null ? " -> texture" : " -> SCREEN")}");
        }

        var spot = cam.transform.position;
        var drawn = 0;
        // Only renderers whose bounds lie within 3 m of the camera count (the squared distance 9).
        // The jet's own parts and particle renderers are skipped.
        foreach (var mesh in FindObjectsOfType<Renderer>())
        {
            if (!mesh.enabled || !mesh.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (model != null && mesh.transform.IsChildOf(model.Root.transform))
            {
                continue;
            }
            if (mesh is ParticleSystemRenderer)
            {
                continue;
            }
            var box = mesh.bounds;
            if (box.SqrDistance(spot) > 9f)
            {
                continue;
            }
            if (++drawn > 25) { break; }
            // SEEN when the renderer's layer is in the camera's culling mask, culled otherwise.
            text.Append($"\n    near {Path(mesh.transform)} layer {LayerMask.LayerToName(mesh.gameObject.layer)} size {box.size.magnitude:0.0}{((cam.cullingMask & (1 << mesh.gameObject.layer)) != 0 ? " SEEN" : " culled")}");
        }

        foreach (var screen in FindObjectsOfType<UnityEngine.Canvas>())
        {
            if (!screen.isActiveAndEnabled || !screen.isRootCanvas)
            {
                continue;
            }
            text.Append($"\n    canvas {Path(screen.transform)} mode {screen.renderMode} order {screen.sortingOrder}{(screen.worldCamera != null ? $" cam {screen.worldCamera.name}" : "")}");
        }
        return text.ToString();
    }

    /// <summary>The last four parents, for a path that is readable but short.</summary>
    private static string Path(Transform at)
    {
        // Walks up to four parents. For example, a transform three levels deep gives all four
        // names joined by slashes.
        var path = at.name;
        for (var up = 0; up < 4 && at.parent != null; up++)
        {
            at = at.parent;
            path = at.name + "/" + path;
        }
        return path;
    }

    /// <summary>
    /// One status line for the console, or the chute altitude and player health when not flying.
    /// </summary>
    internal string Describe()
    {
        if (!flying || jet == null)
        {
            return "not flying" + (chute != null ? $", parachuting at {Mathf.RoundToInt(chuteAltitude)} m" : "")
                + (player != null ? $", health {player.health}{(player.isPlayerDead ? " DEAD" : "")}" : "");
        }
        // Height is measured from groundStart, not from the ground below. The fps is based on
        // smoothDeltaTime with a floor against division by zero.
        return $"height {Mathf.RoundToInt(jet.position.y - groundStart.y)} m, speed {Mathf.RoundToInt(speed)}, pitch {Mathf.RoundToInt(state.Pitch)}, roll {Mathf.RoundToInt(state.Roll)}, view {(firstPerson ? "cockpit" : "chase")}{(launching ? ", launching" : "")}{(firing ? ", firing" : "")}, far clip {(cam != null ? Mathf.RoundToInt(cam.farClipPlane).ToString() : "?")}, fps {Mathf.RoundToInt(1f / Mathf.Max(0.0001f, Time.smoothDeltaTime))}{(sky != null ? ", " + sky.Describe() : "")}";
    }

    /// <summary>
    /// A looping, non-spatial source added to this object that does not start playing on its own.
    /// </summary>
    private AudioSource Loop()
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.loop = true;
        source.spatialBlend = 0f;
        source.playOnAwake = false;
        return source;
    }

    /// <summary>
    /// Uses the custom sounds when they are loaded, otherwise generates the jet's own.
    /// </summary>
    private void PickSounds()
    {
        // A loaded custom sound wins. Otherwise a clip generated earlier is kept if its name
        // matches; failing that, a new one is generated.
        gunClip = CustomAssets.Gun != null ? CustomAssets.Gun
            : gunClip != null && gunClip.name == "JetGun" ? gunClip : Sfx.Gun();
        engineAudio.clip = CustomAssets.Engine != null ? CustomAssets.Engine
            : engineAudio.clip != null && engineAudio.clip.name == "JetEngine" ? engineAudio.clip : Sfx.Engine();
        afterburnerAudio.clip = CustomAssets.Afterburner != null ? CustomAssets.Afterburner
            : afterburnerAudio.clip != null && afterburnerAudio.clip.name == "JetAfterburner" ? afterburnerAudio.clip : Sfx.Afterburner();
        windAudio.clip = CustomAssets.Wind != null ? CustomAssets.Wind
            : windAudio.clip != null && windAudio.clip.name == "JetWind" ? windAudio.clip : Sfx.Wind();
    }

    /// <param name="existing">A jet that is already standing somewhere, to board instead of building one.</param>
    private string Begin(JetModel existing)
    {
        // Order matters: the player checks come first, then the launch spot, the model, the saved
        // camera and the hidden body. flying is set last.
        var network = GameNetworkManager.Instance;
        player = network == null ? null : network.localPlayerController;
        if (player == null || player.gameplayCamera == null)
        {
            return "NOT IN A GAME";
        }
        if (player.isPlayerDead)
        {
            return "YOU ARE DEAD";
        }
        if (player.isClimbingLadder || player.inSpecialInteractAnimation)
        {
            return "BUSY - TRY AGAIN";
        }

        // An open parachute is taken down before the new flight starts.
        EndChute();

        var start = StartOfRound.Instance;
        // The masks are looked up afresh for each flight, since the moon may differ from the last
        // flight.
        environmentMask = MoonCompat.SolidMask();
        enemyMask = LayerMask.GetMask("Enemies");
        playerMask = start != null ? start.playersMask : LayerMask.GetMask("Player");

        if (existing != null)
        {
            // Takes off exactly where it sits, turned the way it is pointing.
            launchFrom = existing.Root.transform.position;
            launchYaw = Quaternion.Euler(0f, existing.Root.transform.eulerAngles.y, 0f);
            // Ground under a boarded jet is its position less GroundOffset, which gives a ground
            // start with spool and blasts.
            groundStart = launchFrom - Vector3.up * GroundOffset;
            groundLaunch = true;
            cinemaPosition = CinemaSpot();
        }
        else
        {
            FindLaunch();
        }

        // Re-parented under the players' container, keeping the world position. The body then no
        // longer moves with whatever it stood in.
        if (start != null && start.playersContainer != null)
        {
            player.transform.SetParent(start.playersContainer, true);
        }
        // The player is marked as outside the ship and the facility.
        player.isInElevator = false;
        player.isInHangarShipRoom = false;
        player.isInsideFactory = false;

        PickSounds();

        if (instruments == null)
        {
            instruments = new Instruments();
        }

        model = existing != null ? existing : JetModel.Build();
        if (existing == null)
        {
            // A new model gets the instrument screens. A boarded one already has them.
            model.SetScreens(instruments.Textures);
        }
        jet = model.Root.transform;
        jet.position = launchFrom;
        // It rests nose up by 8 degrees, where Launch's spool phase begins.
        jet.rotation = launchYaw * Quaternion.Euler(-8f, 0f, 0f);

        fxRoot = new GameObject("CheatJetBullets");
        // The model and the tracer root survive scene loads.
        DontDestroyOnLoad(model.Root);
        DontDestroyOnLoad(fxRoot);
        // A bright glow, so the tracers show against the sky.
        tracerMaterial = Gfx.Glow(new Color(1f, 0.85f, 0.3f), 12f);

        // The camera is saved before the sky is built, since the sky takes the camera too.
        cam = player.gameplayCamera;
        // Everything about the camera is saved so LeaveJet can put it back exactly; within a
        // landing dip, that is where the dip found it.
        camLocalPosition = dipping ? dipBase : cam.transform.localPosition;
        camLocalRotation = cam.transform.localRotation;
        camFov = cam.fieldOfView;
        camNear = cam.nearClipPlane;
        // The sky of a chute still out has stretched the far plane, so the one saved before it stays.
        camFar = sky != null ? camFar : cam.farClipPlane;
        camMask = cam.cullingMask;

        if (sky != null)
        {
            sky.Destroy();
        }
        // Any sky left from a chute is replaced by one measured from this flight's ground.
        sky = new HighSky(groundStart.y, cam);

        // The chase camera starts at its usual offset, so the swoop at the end of the take-off has
        // somewhere to go.
        chasePosition = jet.position - jet.forward * 17f + Vector3.up * 4.5f;
        chaseUp = Vector3.up;
        // The first frame views the jet from the side spot.
        viewPosition = cinemaPosition;
        viewRotation = Quaternion.LookRotation(jet.position - cinemaPosition);

        // Arms are hidden, with their earlier state kept for LeaveJet.
        if (player.thisPlayerModelArms != null)
        {
            armsWereOn = player.thisPlayerModelArms.enabled;
            player.thisPlayerModelArms.enabled = false;
        }
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.HideHUD(true);
            hidHud = true;
        }

        // The helmet visor and the whole body, so none of it shows in front of the camera.
        // All of it is switched back on when leaving the jet.
        hiddenBody.Clear();
        // The visor renderers are switched off first, then everything under the player. Only the
        // ones that were on are recorded.
        if (player.localVisor != null)
        {
            foreach (var part in player.localVisor.GetComponentsInChildren<Renderer>(true))
            {
                if (part.enabled)
                {
                    part.enabled = false;
                    hiddenBody.Add(part);
                }
            }
        }

        foreach (var part in player.GetComponentsInChildren<Renderer>(true))
        {
            // The Contains check keeps the visor parts from being listed twice.
            if (part.enabled && !hiddenBody.Contains(part))
            {
                part.enabled = false;
                hiddenBody.Add(part);
            }
        }

        speed = 0f;
        health = 1f;
        ammo = Magazine;
        reloadTimer = 0f;
        liftedOff = false;
        fovKick = 0f;
        launchFade = 0f;
        launchLookSet = false;
        turnRate = Vector2.zero;
        rollRate = 0f;
        launching = true;
        // An air start skips straight past the spool.
        launchTime = groundLaunch ? 0f : SpoolEnd;
        blasts = 0;
        trail = null;
        shake = 0.3f;
        startTime = Time.time;

        // The take-off is shown from outside. The chosen view is applied when it ends.
        model.SetView(false);

        engineAudio.volume = Plugin.Volume.Value * 0.5f;
        engineAudio.Play();
        afterburnerAudio.volume = 0f;
        afterburnerAudio.Play();
        windAudio.volume = 0f;
        windAudio.Play();

        // The camera hook is added only once everything it reads is ready. LeaveJet removes it.
        flying = true;
        Application.onBeforeRender += PlaceCamera;
        Plugin.Log.LogInfo("Jet launched.");
        return null;
    }

    /// <summary>
    /// Inside the factory, flights start from the main entrance instead.
    /// </summary>
    private void FindLaunch()
    {
        // Chooses where and which way the flight starts. Inside the facility that is the main
        // entrance, when one is found.
        var spot = player.transform.position;
        if (player.isInsideFactory)
        {
            var door = RoundManager.FindMainEntrancePosition(true, true);
            // A zero result means no entrance was found, so the player's own spot is kept.
            if (door != Vector3.zero)
            {
                spot = door;
            }
        }
        groundStart = spot;

        // Heading comes from the camera, flattened. When looking straight up or down it falls back
        // to the body's facing.
        var heading = player.gameplayCamera.transform.forward;
        heading.y = 0f;
        if (heading.sqrMagnitude < 0.01f)
        {
            heading = player.transform.forward;
        }
        launchYaw = Quaternion.LookRotation(heading.normalized, Vector3.up);

        // A roof overhead: start in the air above it instead of from the ground.
        groundLaunch = !Physics.Raycast(spot + Vector3.up * 2f, Vector3.up, out _,
            70f, environmentMask, QueryTriggerInteraction.Ignore);
        // With open sky the jet stands just above the ground.
        if (groundLaunch)
        {
            launchFrom = spot + Vector3.up * GroundOffset;
        }
        else
        {
            // Under a roof, a ray from 300 m above finds the top surface and the jet starts 20 m
            // over it. With no surface found it starts 40 m above the player.
            var overhead = spot + Vector3.up * 300f;
            launchFrom = Physics.Raycast(overhead, Vector3.down, out var ceiling, 600f, environmentMask, QueryTriggerInteraction.Ignore)
                ? ceiling.point + Vector3.up * 20f
                : spot + Vector3.up * 40f;
        }
        cinemaPosition = CinemaSpot();
    }

    /// <summary>
    /// A camera spot off to the side of the take-off, pulled in short of anything in the way.
    /// </summary>
    private Vector3 CinemaSpot()
    {
        // The camera spot is 14 m to the right, 9 m ahead and 2.5 m up, in the take-off's frame.
        // It is pulled back if anything lies between.
        var point = launchFrom + Vector3.up * 1.5f;
        var outside = launchFrom + launchYaw * new Vector3(14f, 2.5f, 9f);
        var direction = outside - point;
        if (Physics.Raycast(point, direction.normalized, out var roof, direction.magnitude,
            environmentMask, QueryTriggerInteraction.Ignore))
        {
            // The camera stops 0.6 m short of the obstruction, on the jet's side of it.
            return roof.point - direction.normalized * 0.6f;
        }
        return outside;
    }

    /// <summary>
    /// Ends the flight state and restores everything Begin changed: camera settings, arms, HUD,
    /// hidden body, weather and held item. It also clears all bullets and tracers. The model itself
    /// is left to the caller.
    /// </summary>
    private void LeaveJet()
    {
        // Read before flying is cleared, so the log line only appears when a flight really ended.
        var wasFlying = flying;

        flying = false;
        launching = false;
        warping = false;
        landing = false;
        // The camera hook is removed first, so it cannot move the camera after it has been
        // restored.
        Application.onBeforeRender -= PlaceCamera;

        if (engineAudio != null)
        {
            engineAudio.Stop();
        }
        if (afterburnerAudio != null)
        {
            afterburnerAudio.Stop();
        }
        if (windAudio != null)
        {
            windAudio.Stop();
        }

        // Every camera setting saved in Begin is put back.
        if (cam != null)
        {
            cam.transform.localPosition = camLocalPosition;
            cam.transform.localRotation = camLocalRotation;
            cam.fieldOfView = camFov;
            cam.nearClipPlane = camNear;
            cam.farClipPlane = camFar;
            cam.cullingMask = camMask;
        }
        if (player != null && player.thisPlayerModelArms != null)
        {
            player.thisPlayerModelArms.enabled = armsWereOn;
        }
        if (hidHud && HUDManager.Instance != null)
        {
            HUDManager.Instance.HideHUD(false);
        }
        hidHud = false;
        // Only renderers this component switched off are turned back on. Destroyed ones are
        // skipped.
        foreach (var part in hiddenBody)
        {
            if (part != null)
            {
                part.enabled = true;
            }
        }
        hiddenBody.Clear();
        ShowWeather();
        ShowItem(null);

        // The gun loop is silenced even if the trigger was held.
        Effects.SetGunLoop(gunLoop, false, 0f);
        foreach (var bullet in bullets)
        {
            if (bullet.Tracer != null)
            {
                Destroy(bullet.Tracer);
            }
        }
        bullets.Clear();
        // Pooled tracers are children of fxRoot and go with it, so the pool is emptied too.
        freeTracers.Clear();
        if (fxRoot != null)
        {
            Destroy(fxRoot);
        }
        if (tracerMaterial != null)
        {
            Destroy(tracerMaterial);
        }
        // Clearing the camera makes the view hooks and OnGUI stop at once.
        cam = null;

        if (wasFlying)
        {
            Plugin.Log.LogInfo("Left the jet.");
        }
    }

    /// <summary>
    /// Leaves the jet to fall on its own and parachutes out above it.
    /// </summary>
    private void Eject()
    {
        // Hands the model over as a falling wreck with its own smoke, then restores the view and
        // opens a chute 3 m above.
        var seat = jet.position + Vector3.up * 3f;
        // A wreck still falling from the last ejection goes, letting its smoke fade where it is.
        if (wreck != null)
        {
            // An earlier wreck still falling is removed at once. Its smoke is let go first, so it
            // can fade in place.
            Effects.LetGo(wreckSmoke);
            wreck.Destroy();
        }
        wreck = model;
        // The wreck keeps the jet's heading at no less than 30 m/s. The chute takes half of that,
        // up to 30.
        wreckVelocity = jet.forward * Mathf.Max(speed, 30f);
        wreckAge = 0f;
        wreck.SetView(false);
        wreck.EngineOff();

        // The model's own smoke goes; the wreck gets smoke of its own instead.
        var own = wreck.Root.transform.Find("JetGameSmoke");
        // The model's own smoke is removed. It would otherwise follow the wreck as the take-off
        // trail.
        if (own != null)
        {
            Destroy(own.gameObject);
        }
        // Cleared because the trail may have been that smoke object.
        trail = null;

        wreckSmoke = Effects.Instance.WreckSmoke(wreck.Root.transform, new Vector3(0f, 0f, -5.8f));
        model = null;
        jet = null;

        LeaveJet();
        // StartChute halves and caps this velocity and takes its level direction as the glide
        // heading.
        StartChute(seat, wreckVelocity);
    }

    private void Crash(Vector3 point)
    {
        // The pilot is placed 18 m above and 4 m behind the impact point.
        var seat = point + Vector3.up * 18f - jet.forward * 4f;
        model.Destroy();
        model = null;
        jet = null;

        LeaveJet();
        // No velocity is carried over, so the chute heading comes from the camera.
        StartChute(seat);

        Effects.Instance.BigExplosion(point);
        Plugin.Log.LogInfo("Jet crashed.");
    }

    /// <summary>
    /// Ends the flight and destroys the model with no chute, wreck or explosion.
    /// </summary>
    private void Abort()
    {
        LeaveJet();
        if (model != null)
        {
            model.Destroy();
        }
        model = null;
        jet = null;
    }

    private void StartChute(Vector3 position)
    {
        StartChute(position, Vector3.zero);
    }

    private void StartChute(Vector3 position, Vector3 carry)
    {
        // A dead or missing player gets no chute.
        if (player == null || player.isPlayerDead)
        {
            return;
        }

        // The seat position and cleared fall values start the fall fresh.
        player.TeleportPlayer(position, false, 0f, false, true);
        player.ResetFallGravity();
        player.fallValue = 0f;
        player.fallValueUncapped = 0f;

        // Any older chute is ended before its saved move-input state is replaced below.
        EndChute();
        chute = new Parachute();
        chuteAge = 0f;
        groundedTime = 0f;
        // Half of what the jet was moving by, so you drift on along its path.
        chuteVelocity = Vector3.ClampMagnitude(carry * 0.5f, 30f);
        // Worked example: a carry of 60 m/s east gives a 30 m/s drift (half, capped) and a heading
        // of 90 degrees. A near-zero carry falls back to the camera, or else the body.
        var glide = carry.sqrMagnitude > 1f ? carry
            : player.gameplayCamera != null ? player.gameplayCamera.transform.forward
            : player.transform.forward;
        glide.y = 0f;
        // A near-vertical glide direction has no usable heading, so the body's yaw is used.
        chuteHeading = glide.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(glide).eulerAngles.y
            : player.transform.eulerAngles.y;
        chuteSwing = Vector2.zero;
        chuteSwingSpeed = Vector2.zero;
        // Player movement input is switched off for the fall, and the earlier state is kept to
        // restore.
        chuteMoveWasDisabled = player.disableMoveInput;
        player.disableMoveInput = true;
    }

    /// <summary>
    /// Removes the open canopy, if any, and puts the player's move input back.
    /// </summary>
    private void EndChute()
    {
        if (chute != null)
        {
            chute.Destroy();
        }
        chute = null;
        if (player != null)
        {
            player.disableMoveInput = chuteMoveWasDisabled;
        }
    }

    /// <summary>
    /// Steers a player's parachute fall: W glides faster, S slower, A and D turn.
    /// </summary>
    internal void SlowFall(GameNetcodeStuff.PlayerControllerB target)
    {
        // Applies the chute's glide, sink, steering and sway to the given player for one frame.
        // The horizontal part moves the controller and the vertical part goes through the fall
        // value.
        var dt = Time.deltaTime;
        if (dt <= 0f || target.thisController == null)
        {
            return;
        }

        // Fall damage stays off for the whole fall.
        target.takingFallDamage = false;

        // Canopy opening from 0 to 1: 0 for the first 0.3 s, full at 1.3 s.
        var opening = Mathf.Clamp01((chuteAge - ChuteOpenDelay) / ChuteOpenTime);

        // Keys are read only while the window is focused and the cheat menu is closed.
        var keyboard = Application.isFocused && !CheatMenu.IsOpen ? Keyboard.current : null;
        var reachingForward = TestChuteGlide > 0 || (TestChuteGlide == 0 && keyboard?.wKey.isPressed == true);
        var braking = TestChuteGlide < 0 || (TestChuteGlide == 0 && keyboard?.sKey.isPressed == true);
        var steer = keyboard == null ? 0f : (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f);

        // W glides at 14 and sinks at 8.5; S at 4 and 3.2; neither at 10 and 5.
        var glideSpeed = reachingForward ? 14f : braking ? 4f : 10f;
        var sinkRate = reachingForward ? 8.5f : braking ? 3.2f : 5f;

        // Higher up the chute falls much faster. Worked example: at 240 m, thin = 0.5 adds 2 to
        // glide and 10 to sink. Below 80 m nothing is added.
        var thin = Mathf.Clamp01((chuteAltitude - 80f) / 320f);
        glideSpeed += thin * 4f;
        sinkRate += thin * 20f;

        // Within 5 m of the ground, after the first 1.5 s, speeds are capped for a soft landing.
        if (chuteAltitude < 5f && chuteAge > 1.5f)
        {
            glideSpeed = Mathf.Min(glideSpeed, 5f);
            sinkRate = Mathf.Min(sinkRate, 2.2f);
        }

        // Steering turns up to 50 degrees a second, scaled by how far the canopy is open.
        chuteHeading += steer * 50f * opening * dt;

        var forward = Quaternion.Euler(0f, chuteHeading, 0f) * Vector3.forward;
        var glideVelocity = forward * glideSpeed + Vector3.down * sinkRate;

        // Eases in when the canopy opens rather than snapping to the glide speed.
        var previous = chuteVelocity;
        // Before the canopy opens the player falls freely at 9.81 m/s².
        if (opening <= 0f)
        {
            chuteVelocity += Vector3.down * 9.81f * dt;
        }
        else
        {
            // How fast velocity eases to the glide. Worked example: half open gives 0.6 + 1.2 +
            // 2.5 = 4.3; fully open gives 3.0.
            var response = 0.6f + opening * 2.4f + (opening < 1f ? 2.5f : 0f);
            chuteVelocity = Vector3.Lerp(chuteVelocity, glideVelocity, 1f - Mathf.Exp(-response * dt));
        }
        // Fall speed is capped at 55 m/s, even before opening.
        chuteVelocity.y = Mathf.Max(chuteVelocity.y, -55f);

        // The change in velocity this frame sways the canopy. Slowing down swings it forward;
        // steering tilts it sideways.
        var acceleration = (chuteVelocity - previous) / dt;
        var swingTarget = new Vector2(Vector3.Dot(acceleration, forward) * -1.8f, steer * 14f * opening);
        // A damped spring with stiffness 9 and damping 2.2 pulls the sway toward its target.
        chuteSwingSpeed += (swingTarget - chuteSwing * 9f - chuteSwingSpeed * 2.2f) * dt;
        chuteSwing += chuteSwingSpeed * dt * 6f;
        chuteSwing = Vector2.ClampMagnitude(chuteSwing, 35f);

        var horizontal = new Vector3(chuteVelocity.x, 0f, chuteVelocity.z);
        // Only the horizontal velocity is applied directly. The vertical part goes through the
        // fall value.
        target.thisController.Move(horizontal * dt);
        target.fallValue = chuteVelocity.y + GameGravity * dt;
        target.fallValueUncapped = target.fallValue;
    }

    /// <summary>
    /// Folds away landed canopies, runs the view dip, then poses the open chute, measures altitude,
    /// keeps the sky in step, and detects touchdown.
    /// </summary>
    private void UpdateChute(float dt)
    {
        // Landed chutes fold away and are then removed.
        for (var i = landedChutes.Count - 1; i >= 0; i--)
        {
            // Iterated from the end, so removing a folded canopy does not skip the next one.
            if (landedChutes[i].UpdateCollapse(dt))
            {
                landedChutes[i].Destroy();
                landedChutes.RemoveAt(i);
            }
        }

        // The dip runs even without a chute, since it starts after touchdown.
        UpdateLandingDip(dt);

        if (chute == null)
        {
            return;
        }
        // A dead player loses the chute without a touchdown.
        if (player == null || player.isPlayerDead)
        {
            EndChute();
            return;
        }

        chuteAge += dt;
        var opening = Mathf.Clamp01((chuteAge - ChuteOpenDelay) / ChuteOpenTime);
        // The canopy is posed from the player's transform, heading, sway and opening.
        chute.Pose(player.transform, chuteHeading, chuteSwing, opening);

        // Height above the solid ground below, up to 3000 m, or 0 when there is nothing below.
        chuteAltitude = Physics.Raycast(player.transform.position, Vector3.down, out var below,
            3000f, environmentMask, QueryTriggerInteraction.Ignore) ? below.distance : 0f;

        // Keeps the distant sky in step with the falling player.
        if (sky != null && player.gameplayCamera != null)
        {
            // The far plane is stretched around the saved value while falling. UpdateTimed
            // restores it once the sky is gone.
            sky.Update(player.gameplayCamera.transform.position, camFar);
            player.gameplayCamera.farClipPlane = sky.FarClip(camFar);
        }

        // A moment on the ground before touching down, so the animation reads it too.
        var grounded = player.thisController != null && player.thisController.isGrounded;
        // Grounded frames only count after 0.8 s of fall, so the frame the chute starts on cannot
        // end it.
        groundedTime = grounded && chuteAge > 0.8f ? groundedTime + dt : 0f;
        // It also ends after 120 s, wherever the player is.
        if (groundedTime > 0.05f || chuteAge > 120f)
        {
            Touchdown();
        }
    }

    /// <summary>
    /// Folds the canopy in place, returns movement, starts fall protection and the view dip, and
    /// plays a landing sound and screen shake.
    /// </summary>
    private void Touchdown()
    {
        // Impact is the vertical speed at the moment of landing.
        var impact = Mathf.Abs(chuteVelocity.y);

        // Folds up in place instead of disappearing.
        if (chute != null)
        {
            // The canopy collapses toward the heading it was gliding along.
            chute.Collapse(Quaternion.Euler(0f, chuteHeading, 0f) * Vector3.forward);
            landedChutes.Add(chute);
            chute = null;
        }
        if (player != null)
        {
            player.disableMoveInput = chuteMoveWasDisabled;
        }
        // Fall protection for 1.5 s after landing, applied by UpdateTimed once the chute is gone.
        protectUntil = Time.time + 1.5f;

        // A dip of the view, deeper for a harder landing.
        landingDip = LandingDipTime;
        // Worked example: landing at 5 m/s gives 0.25 + 0.3 = 0.55 m. At 10 m/s, 0.85 is capped at
        // 0.6.
        landingDepth = Mathf.Clamp(0.25f + impact * 0.06f, 0.25f, LandingDipDepth);

        try
        {
            var start = StartOfRound.Instance;
            // Faster than 6 m/s uses the hard landing sound, otherwise the soft one.
            var clip = start != null ? (impact > 6f ? start.playerHitGroundHard : start.playerHitGroundSoft) : null;
            if (clip != null && player != null && player.movementAudio != null)
            {
                player.movementAudio.PlayOneShot(clip, 0.9f);
            }
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
        }
        catch (Exception)
        {
            // Sound and shake are extras; a failure here must not leave the chute stuck.
        }

        Plugin.Log.LogInfo($"Parachute landing at {impact:0.0} m/s down.");
    }

    // ------------------------------------------------------------------ guns

    /// <summary>Points the guns at whatever is in front of the jet, up to the aim distance.</summary>
    private void Aim()
    {
        // Cast from the camera toward a point 250 m ahead of the nose, so in the chase view the
        // line passes just by the jet.
        var from = viewPosition;
        var direction = (jet.position + jet.forward * 250f - from).normalized;
        var distance = AimDistance;
        // Solid ground first shortens the ray. Bodies and jets are then only taken if they are
        // nearer still.
        if (Physics.Raycast(from, direction, out var hit, distance, environmentMask, QueryTriggerInteraction.Ignore))
        {
            distance = hit.distance;
        }
        // Triggers are included, since enemy and player hit boxes may be triggers. The pilot's own
        // body is left out.
        var count = Physics.RaycastNonAlloc(from, direction, rayHits, distance, enemyMask | playerMask, QueryTriggerInteraction.Collide);
        for (var i = 0; i < count; i++)
        {
            if (rayHits[i].distance < distance && !IsMe(rayHits[i].collider))
            {
                distance = rayHits[i].distance;
            }
        }
        // Another jet inside the remaining distance sets the aim point on it.
        if (RemoteJets.Instance != null && RemoteJets.Instance.HitTest(from, direction, distance, out _, out var jetDistance))
        {
            distance = jetDistance;
        }
        aimPoint = from + direction * distance;
    }

    /// <summary>
    /// Fires at FireRate while firing, counting rounds down and starting a reload when empty. It
    /// also lights the muzzle flash.
    /// </summary>
    private void Guns(float dt)
    {
        // The gun loop is requested once per instance. A null result makes Fire use one-shot
        // sounds.
        if (!gunLoopTried)
        {
            gunLoopTried = true;
            gunLoop = Effects.GunLoop(gameObject, false);
        }
        Effects.SetGunLoop(gunLoop, firing, Plugin.Volume.Value * 0.8f);

        flashTimer -= dt;
        if (!firing)
        {
            // Letting go resets the timer, so the next press fires at once.
            fireTimer = 0f;
        }
        else
        {
            fireTimer -= dt;
            // Shots are owed by elapsed time. Worked example: a 0.1 s frame at 14 a second fires
            // one or two shots, so the rate holds at low frame rates.
            while (fireTimer <= 0f && ammo > 0)
            {
                fireTimer += 1f / FireRate;
                Fire();
                ammo--;
            }
            // An empty belt stops firing for this frame and starts the five-second reload.
            if (ammo <= 0)
            {
                firing = false;
                fireTimer = 0f;
                StartReload();
            }
        }

        // The flash shows on the gun that fired last (nextGun has already moved on), and only in
        // the chase view.
        for (var i = 0; i < model.MuzzleFlashes.Length; i++)
        {
            model.MuzzleFlashes[i].SetActive(!firstPerson && flashTimer > 0f && i == (nextGun + 1) % 2);
        }
    }

    /// <summary>
    /// Spawns one bullet from the current muzzle and moves to the next.
    /// </summary>
    private void Fire()
    {
        // The index is advanced right after, so shots alternate between the muzzles.
        var muzzle = model.Muzzles[nextGun];
        nextGun = (nextGun + 1) % model.Muzzles.Length;

        var bullet = new Bullet
        {
            Position = muzzle.position,
            Velocity = (aimPoint - muzzle.position).normalized * BulletSpeed,
            Life = 2.7f,
            Tracer = freeTracers.Count > 0 ? freeTracers.Pop() : NewTracer(),
        };
        // A pooled tracer is reused when one is free; otherwise a new one is made.
        bullet.Tracer.SetActive(true);
        bullets.Add(bullet);

        // Keeps the muzzle flash lit for 45 ms after each shot.
        flashTimer = 0.045f;
        // Random pitch keeps repeated one-shots from sounding identical.
        effectAudio.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
        if (gunLoop == null)
        {
            effectAudio.PlayOneShot(gunClip, Plugin.Volume.Value * 0.55f);
        }
        shake = Mathf.Max(shake, 0.15f);
    }

    /// <summary>
    /// A 0.1 by 0.1 by 5 m glowing bar with no collider and no shadow, parented under fxRoot.
    /// </summary>
    private GameObject NewTracer()
    {
        var tracer = GameObject.CreatePrimitive(PrimitiveType.Cube);
        DestroyImmediate(tracer.GetComponent<Collider>());
        tracer.transform.SetParent(fxRoot.transform, false);
        tracer.transform.localScale = new Vector3(0.1f, 0.1f, 5f);
        var look = tracer.GetComponent<Renderer>();
        look.sharedMaterial = tracerMaterial;
        look.shadowCastingMode = ShadowCastingMode.Off;
        return tracer;
    }

    /// <summary>
    /// Moves each bullet one step and tests that step for hits. Jets count first, then the nearest
    /// of ground, trees or bodies; otherwise the tracer follows the bullet.
    /// </summary>
    private void UpdateBullets(float dt)
    {
        // Iterated from the end, because Remove takes bullets out of the list.
        for (var i = bullets.Count - 1; i >= 0; i--)
        {
            var bullet = bullets[i];
            bullet.Life -= dt;
            var step = bullet.Velocity * dt;
            var length = step.magnitude;
            // The small floor keeps a zero-length step from dividing by zero.
            var direction = step / Mathf.Max(length, 0.0001f);

            var nearest = float.MaxValue;
            // Trees are added to the ground mask so bullets can hit them and break them through
            // Splash.
            if (Physics.Raycast(bullet.Position, direction, out var hit, length, environmentMask | 1 << TreeLayer, QueryTriggerInteraction.Ignore))
            {
                nearest = hit.distance;
            }
            // Bodies are hit only if they are nearer than any ground already found. The pilot's
            // own body is skipped.
            var count = Physics.RaycastNonAlloc(bullet.Position, direction, rayHits, length, enemyMask | playerMask, QueryTriggerInteraction.Collide);
            for (var j = 0; j < count; j++)
            {
                if (rayHits[j].distance < nearest && !IsMe(rayHits[j].collider))
                {
                    nearest = rayHits[j].distance;
                }
            }

            // Jets are only tested up to the nearest other hit, so a wall in front shields a jet
            // behind it.
            if (RemoteJets.Instance != null && RemoteJets.Instance.HitTest(bullet.Position, direction, Mathf.Min(length, nearest), out var target, out var jetDistance))
            {
                Effects.Instance.Burst(bullet.Position + direction * jetDistance);
                if (Dogfight.Instance != null)
                {
                    Dogfight.Instance.RegisterHit(target);
                }
                // A jet hit is scored through the dogfight code. No splash damage is applied
                // there.
                Remove(i);
            }
            else if (nearest < float.MaxValue)
            {
                Splash(bullet.Position + direction * nearest, direction);
                Remove(i);
            }
            else
            {
                // The tracer trails 2.5 m behind, half its length, so its front sits on the
                // bullet.
                bullet.Position += step;
                if (bullet.Life <= 0f)
                {
                    Remove(i);
                }
                else
                {
                    bullet.Tracer.transform.position = bullet.Position - direction * 2.5f;
                    bullet.Tracer.transform.rotation = Quaternion.LookRotation(direction);
                }
            }
        }
    }

    /// <summary>A bullet landing: hurts enemies and players near it, and can break trees.</summary>
    private void Splash(Vector3 point, Vector3 direction)
    {
        // Applies one bullet landing within the configured radius: a burst, enemy hits, tree
        // breaking, and damage to nearby players who are not flying.
        var radius = Plugin.BlastRadius.Value;
        Effects.Instance.Burst(point);

        if (Plugin.GunsHurtEnemies.Value)
        {
            // A set, so an enemy with several colliders inside the radius is hit only once.
            var enemies = new HashSet<EnemyAI>();
            var count = Physics.OverlapSphereNonAlloc(point, radius, overlaps, enemyMask, QueryTriggerInteraction.Collide);
            for (var i = 0; i < count; i++)
            {
                // The link to the enemy script may be on the collider or on a parent.
                var detect = overlaps[i].GetComponent<EnemyAICollisionDetect>();
                if (detect == null)
                {
                    detect = overlaps[i].GetComponentInParent<EnemyAICollisionDetect>();
                }
                if (detect != null && detect.mainScript != null && !detect.mainScript.isEnemyDead)
                {
                    enemies.Add(detect.mainScript);
                }
            }
            foreach (var enemy in enemies)
            {
                try
                {
                    // One point of damage per enemy per bullet, credited to this player. A failure
                    // for one enemy does not stop the rest.
                    enemy.HitEnemyOnLocalClient(1, direction, player, true, -1);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Hitting " + enemy.name + " failed: " + error.Message);
                }
            }
        }

        // Trees are broken locally and the same point and radius are sent to the others.
        if (Plugin.BulletsBreakTrees.Value && Trees.AnyNear(point, radius))
        {
            try
            {
                treesBroken += Trees.Break(point, radius);
                if (Net.Instance != null)
                {
                    Net.Instance.SendTrees(point, radius);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Breaking a tree failed: " + error.Message);
            }
        }

        // Worked example: 3 shots to kill gives ceil(33.3) = 34 damage. Zero or less turns player
        // damage off.
        var shots = Plugin.PlayerShotsToKill.Value;
        var damage = shots <= 0 ? 0 : Mathf.CeilToInt(100f / shots);
        if (damage > 0)
        {
            var victims = new HashSet<PlayerControllerB>();
            var count = Physics.OverlapSphereNonAlloc(point, radius, overlaps, playerMask, QueryTriggerInteraction.Collide);
            for (var i = 0; i < count; i++)
            {
                var other = overlaps[i].GetComponentInParent<PlayerControllerB>();
                // The shooter and players who are dead or no longer controlled are skipped.
                if (other == null || other == player || !other.isPlayerControlled || other.isPlayerDead)
                {
                    continue;
                }
                // Pilots are hit through their jets instead.
                if (RemoteJets.Instance != null && RemoteJets.Instance.IsPiloting(other.actualClientId))
                {
                    continue;
                }
                victims.Add(other);
            }
            foreach (var victim in victims)
            {
                try
                {
                    // Damage is sent per victim with this player as the source. One failure does
                    // not stop the others.
                    victim.DamagePlayerFromOtherClientServerRpc(damage, direction, (int)player.playerClientId);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("Hitting " + victim.name + " failed: " + error.Message);
                }
            }
        }
    }

    /// <summary>
    /// True for any collider that belongs to the local pilot's own body.
    /// </summary>
    private bool IsMe(Collider collider)
        => player != null && collider.GetComponentInParent<PlayerControllerB>() == player;

    /// <summary>
    /// Hides the tracer, returns it to the pool, then removes the bullet.
    /// </summary>
    private void Remove(int index)
    {
        var bullet = bullets[index];
        bullet.Tracer.SetActive(false);
        freeTracers.Push(bullet.Tracer);
        bullets.RemoveAt(index);
    }

    // ------------------------------------------------------------------ engine and body

    private void UpdateEffects(float dt)
    {
        // Drives the engine flames and the engine, afterburner and wind sounds from power, boost
        // and speed.
        if (!firing)
        {
            Effects.SetGunLoop(gunLoop, false, 0f);
        }

        // During the take-off, power follows the spool; otherwise it follows the speed within its
        // range.
        var power = launching ? Mathf.Clamp01(launchTime / SpoolEnd) : Speed01();
        var flicker = 1f + Mathf.Sin(Time.time * 47f) * 0.08f + UnityEngine.Random.Range(-0.06f, 0.06f);
        // Worked example: at full power, boosting and past the spool, flame = (0.5 + 0.9 + 0.9 +
        // 0.8) × flicker ≈ 3.1.
        var flame = (0.5f + power * 0.9f + (boosting ? 0.9f : 0f) + (launching && launchTime > SpoolEnd ? 0.8f : 0f)) * flicker;
        model.SetFlames(true, flame, boosting ? 1.1f : 0.85f);

        var volume = Plugin.Volume.Value;
        engineAudio.pitch = 0.7f + power * 0.55f + (boosting ? 0.1f : 0f);
        engineAudio.volume = volume * (0.35f + power * 0.25f + (launching ? 0.15f : 0f));
        var burner = boosting ? 1f : 0f;
        // The afterburner fades in and out at a speed scaled by the volume setting, so it never
        // switches abruptly.
        afterburnerAudio.volume = Mathf.MoveTowards(afterburnerAudio.volume, volume * 0.6f * burner, Time.deltaTime * volume * 1.5f);
        afterburnerAudio.pitch = 0.85f + power * 0.25f;
        // Wind grows with the square of the share of top speed, and is quieter in the cockpit.
        var rush = Mathf.Clamp01(speed / Mathf.Max(1f, Plugin.MaxSpeed.Value));
        windAudio.volume = volume * rush * rush * (firstPerson ? 0.35f : 0.6f);
        windAudio.pitch = 0.7f + rush * 0.6f;
    }

    /// <summary>Keeps the player's body riding along with the jet, unhurt and out of sight.</summary>
    private void KeepPlayerInJet()
    {
        // The body rides 1.2 m below the jet with its fall state cleared, so it does not take fall
        // damage when the flight ends.
        player.transform.position = jet.position - Vector3.up * 1.2f;
        player.fallValue = 0f;
        player.fallValueUncapped = 0f;
        player.takingFallDamage = false;
        // A newly held item is hidden, and the one hidden before is shown again.
        if (player.currentlyHeldObjectServer != hiddenItem)
        {
            ShowItem(player.currentlyHeldObjectServer);
        }
        KeepBodyHidden();
    }

    /// <summary>
    /// Every 0.25 s of real time, anything under the player, camera or visor that has switched back
    /// on is hidden again. Weather is also updated.
    /// </summary>
    private void KeepBodyHidden()
    {
        bodyCheck -= Time.unscaledDeltaTime;
        if (bodyCheck > 0f)
        {
            return;
        }
        bodyCheck = 0.25f;
        HideUnder(player.transform);
        if (cam != null)
        {
            HideUnder(cam.transform);
        }
        if (player.localVisor != null)
        {
            HideUnder(player.localVisor);
        }
        UpdateWeather();
    }

    /// <summary>Hides the weather effects while flying above the clouds.</summary>
    private void UpdateWeather()
    {
        // Weather is hidden from 40 m below the configured cloud height, measured from
        // groundStart. Below that it is shown again.
        var high = jet != null && jet.position.y - groundStart.y > Plugin.CloudHeight.Value - 40f;
        if (!high)
        {
            ShowWeather();
            return;
        }
        var time = TimeOfDay.Instance;
        if (time == null || time.effects == null)
        {
            return;
        }
        foreach (var effect in time.effects)
        {
            if (effect == null || effect.effectObject == null)
            {
                continue;
            }
            // Only renderers that are on now are switched off and recorded, so ShowWeather turns
            // on only what this hid.
            foreach (var part in effect.effectObject.GetComponentsInChildren<Renderer>(true))
            {
                if (part != null && part.enabled)
                {
                    part.enabled = false;
                    hiddenWeather.Add(part);
                }
            }
        }
    }

    private void ShowWeather()
    {
        foreach (var part in hiddenWeather)
        {
            if (part != null)
            {
                part.enabled = true;
            }
        }
        hiddenWeather.Clear();
    }

    /// <summary>
    /// Switches off every renderer under the given transform that is on, and adds each to
    /// hiddenBody once.
    /// </summary>
    private void HideUnder(Transform parent)
    {
        parent.GetComponentsInChildren(true, foundRenderers);
        foreach (var part in foundRenderers)
        {
            if (part == null || !part.enabled)
            {
                continue;
            }
            part.enabled = false;
            if (!hiddenBody.Contains(part))
            {
                hiddenBody.Add(part);
            }
        }
    }

    /// <summary>During a jump the player waits in the ship, at their spawn point.</summary>
    private void KeepPlayerInShip()
    {
        // Holds the player at their spawn point in the ship during a jump. Without spawn points it
        // uses the elevator; failing that, the jet.
        var start = StartOfRound.Instance;
        var spot = jet.position;
        if (start != null && start.playerSpawnPositions != null && start.playerSpawnPositions.Length > 0)
        {
            // The client id is clamped into range, so a high id uses the last spawn point.
            var index = Mathf.Clamp((int)player.playerClientId, 0, start.playerSpawnPositions.Length - 1);
            if (start.playerSpawnPositions[index] != null)
            {
                spot = start.playerSpawnPositions[index].position;
            }
        }
        else if (start != null && start.elevatorTransform != null)
        {
            spot = start.elevatorTransform.position + Vector3.up;
        }
        player.transform.position = spot;
        player.fallValue = 0f;
        player.fallValueUncapped = 0f;
        player.takingFallDamage = false;
        player.isInHangarShipRoom = true;
        player.isInElevator = true;
    }

    /// <summary>Shows the item hidden before, and hides this one instead.</summary>
    private void ShowItem(GrabbableObject hide)
    {
        // The previous item is shown again only if it is still the one held. Errors from an item
        // that is gone are ignored.
        if (hiddenItem != null && player != null && player.currentlyHeldObjectServer == hiddenItem)
        {
            try
            {
                hiddenItem.EnableItemMeshes(true);
            }
            catch (Exception)
            {
                // The item may already be gone.
            }
        }
        hiddenItem = hide;
        if (hiddenItem != null)
        {
            try
            {
                hiddenItem.EnableItemMeshes(false);
            }
            catch (Exception)
            {
                // The item may already be gone.
            }
        }
    }

    /// <summary>
    /// Worked example: with a range of 20 to 120, a speed of 70 gives 0.5. The range is kept at
    /// least 1 wide.
    /// </summary>
    private float Speed01()
    {
        var min = Plugin.MinSpeed.Value;
        var max = Mathf.Max(min + 1f, Plugin.MaxSpeed.Value);
        return Mathf.Clamp01((speed - min) / (max - min));
    }

    // ------------------------------------------------------------------ camera

    private void LateUpdate()
    {
        // Works out where the camera should be this frame: cockpit eye, smoothed chase, or the
        // take-off side camera sweeping into the chase. Then it moves the sky to match.
        if (!flying || jet == null)
        {
            return;
        }
        var dt = Time.deltaTime;
        // Random jolt scaled by shake. The chase view gets four times the cockpit's share.
        var jolt = UnityEngine.Random.insideUnitSphere * shake * 0.12f;

        var chaseTarget = jet.position - jet.forward * 17f + jet.up * 4.5f;
        // The chase camera follows at rate 9 and its up at rate 6, so turns and rolls lag
        // slightly.
        chasePosition = Vector3.Lerp(chasePosition, chaseTarget, 1f - Mathf.Exp(-9f * dt));
        chaseUp = Vector3.Slerp(chaseUp, jet.up, 1f - Mathf.Exp(-6f * dt));

        Vector3 position;
        Quaternion rotation;
        if (firstPerson)
        {
            // The cockpit view turns exactly with the jet.
            position = jet.TransformPoint(model.CockpitEye) + jolt * 0.5f;
            rotation = jet.rotation;
        }
        else
        {
            position = chasePosition + jolt * 2f;
            rotation = Quaternion.LookRotation(jet.position + jet.forward * 12f - chasePosition, chaseUp);
        }

        if (launching)
        {
            // Watched from the side while it takes off, then swooping in behind it.
            var t = launchTime;
            // The side camera circles up to 25 degrees around the launch point as the take-off
            // goes on.
            var offset = cinemaPosition - launchFrom;
            var turn = Smoother(t / LaunchEnd) * 25f;
            var climbed = Mathf.Max(0f, jet.position.y - launchFrom.y);
            // It rises with the jet by 0.3 of the height climbed, up to 14 m.
            var watch = launchFrom + Quaternion.AngleAxis(turn, Vector3.up) * offset + Vector3.up * Mathf.Min(14f, climbed * 0.3f) + jolt * 1.5f;
            var look = Quaternion.LookRotation(jet.position + jet.forward * 3f - watch, Vector3.up);
            // The first launch frame snaps to the jet; after that the look eases.
            launchLook = launchLookSet ? Quaternion.Slerp(launchLook, look, 1f - Mathf.Exp(-6f * dt)) : look;
            launchLookSet = true;
            var behind = Quaternion.LookRotation(jet.position + jet.forward * 12f - chasePosition, Vector3.up);
            // From SwoopStart to LaunchEnd, the view blends from the side camera into the chase
            // camera.
            var swoop = Smoother((t - SwoopStart) / (LaunchEnd - SwoopStart));
            viewPosition = Vector3.Lerp(watch, chasePosition + jolt * 2f, swoop);
            viewRotation = Quaternion.Slerp(launchLook, behind, swoop);
        }
        else
        {
            viewPosition = position;
            viewRotation = rotation;
        }

        var sample = Perf.Now;
        if (sky != null)
        {
            // The sky is kept around the view, out to the larger of the saved far plane and the
            // view distance setting.
            sky.Update(viewPosition, Mathf.Max(camFar, Plugin.ViewDistance.Value));
        }
        Perf.Add(Perf.Sky, sample);
    }

    /// <summary>
    /// Runs just before rendering, after every Update and LateUpdate. The pose, culling and lens
    /// set here are what the frame shows.
    /// </summary>
    private void PlaceCamera()
    {
        if (!flying || cam == null)
        {
            return;
        }
        cam.transform.SetPositionAndRotation(viewPosition, viewRotation);
        var visorLayer = LayerMask.NameToLayer("HelmetVisor");
        // The helmet visor layer is culled on top of the saved mask, when that layer exists.
        cam.cullingMask = visorLayer >= 0 ? camMask & ~(1 << visorLayer) : camMask;
        // Body renderers that something switched back on since the last frame are turned off
        // again.
        for (var i = 0; i < hiddenBody.Count; i++)
        {
            if (hiddenBody[i] != null && hiddenBody[i].enabled)
            {
                hiddenBody[i].enabled = false;
            }
        }

        // Worked example: cockpit at full speed while boosting gives 88 + 8 + 4 = 100 degrees. The
        // chase view starts from 72.
        var fov = (firstPerson && !launching ? 88f : 72f) + Speed01() * 8f + (boosting ? 4f : 0f);
        if (launching)
        {
            // The take-off starts narrow at 58 degrees and opens during the swoop, with up to 9
            // more at lift-off.
            fov = Mathf.Lerp(58f, fov, Smoother((launchTime - SwoopStart) / (LaunchEnd - SwoopStart))) + fovKick * 9f;
        }
        if (warping)
        {
            // A jump widens the view to 125 degrees over 0.8 s.
            fov = Mathf.Lerp(fov, 125f, Mathf.Clamp01(warpTime / 0.8f));
        }
        cam.fieldOfView = fov;
        cam.nearClipPlane = 0.08f;
        var far = Mathf.Max(camFar, Plugin.ViewDistance.Value);
        // The far plane is 350 during a jump; otherwise it is whatever the sky allows for the
        // wanted distance.
        cam.farClipPlane = warping ? 350f : sky != null ? sky.FarClip(far) : far;
    }

    /// <summary>
    /// Gathers altitude, radar, health, ammo and attitude into state. The cockpit screens and
    /// controls are drawn only in the cockpit view after the take-off.
    /// </summary>
    private void UpdateInstruments(float dt)
    {
        var up = jet.up;
        var right = jet.right;
        var forward = jet.forward;
        // Altitude above the ground below, or the jet's world height when nothing is found within
        // 2000 m.
        var below = Physics.Raycast(jet.position, Vector3.down, out var ground,
            GroundRayMax, environmentMask, QueryTriggerInteraction.Ignore)
            ? ground.distance : jet.position.y;

        radarJets.Clear();
        string nearest = null;
        var nearestDistance = float.MaxValue;
        if (RemoteJets.Instance != null) { RemoteJets.Instance.Contacts(contacts); }
        else { contacts.Clear(); }
        foreach (var contact in contacts)
        {
            var gap = Vector3.Distance(contact.Position, jet.position);
            if (gap < nearestDistance)
            {
                nearestDistance = gap;
                nearest = contact.Label;
            }
        }
        nearestTimer -= dt;
        // Refreshed every 0.25 s, or at once when a contact appears or disappears.
        if (nearestTimer <= 0f || (nearest == null) != (nearestText == null))
        {
            nearestTimer = 0.25f;
            nearestText = nearest == null ? null : $"{nearest.ToUpperInvariant()} {Mathf.RoundToInt(nearestDistance)}M";
        }

        // Zooms out to keep the nearest jet on the rings.
        {
            // Worked example: the nearest jet at 1000 m needs a 1350 m radar. Without contacts the
            // scale is 200.
            var needed = contacts.Count > 0 ? Mathf.Clamp(nearestDistance * 1.35f, 300f, 3000f) : RadarRange;
            // The first frame takes the needed range directly; after that it eases at rate 2.
            radarRange = Mathf.Lerp(radarRange <= 0f ? needed : radarRange, needed, 1f - Mathf.Exp(-2f * dt));
        }
        foreach (var contact in contacts)
        {
            var local = jet.InverseTransformDirection(contact.Position - jet.position);
            // Positions are relative to the jet's own axes, so the radar turns with the jet.
            radarJets.Add(new Vector3(local.x / radarRange, local.z / radarRange, contact.Bot ? 1f : 0f));
        }

        // Enemies are scanned only twice a second, and those outside the rings are left off.
        blipTimer -= dt;
        if (blipTimer <= 0f)
        {
            blipTimer = 0.5f;
            blips.Clear();
            foreach (var enemy in FindObjectsOfType<EnemyAI>())
            {
                if (enemy == null || enemy.isEnemyDead)
                {
                    continue;
                }
                var local = jet.InverseTransformDirection(enemy.transform.position - jet.position);
                var dot = new Vector2(local.x, local.z) / radarRange;
                if (dot.sqrMagnitude <= 1f)
                {
                    blips.Add(dot);
                }
            }
        }

        state.Jets = radarJets;
        state.RadarRange = radarRange;
        state.Nearest = nearestText;
        state.Health = health;
        state.Ammo = ammo;
        state.Magazine = Magazine;
        state.Reloading = reloadTimer > 0f;
        state.Reload01 = Reload01;
        state.Speed = speed;
        state.Speed01 = Speed01();
        state.Altitude = below;
        // Positive pitch is nose up, since it comes from the nose's upward component.
        state.Pitch = Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
        // Roll from how far the right wing points down against how far the up axis stays up.
        state.Roll = Mathf.Atan2(-right.y, up.y) * Mathf.Rad2Deg;
        // Heading 0 along world +z, increasing toward +x, wrapped into 0 to 360.
        state.Heading = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
        state.Boost = boosting;
        state.Firing = firing;
        state.Time = Time.time;
        // Warns below 25 m while the nose points more than about 9 degrees down, outside the
        // take-off.
        state.PullUp = below < 25f && forward.y < -0.15f && !launching;
        state.Blips = blips;

        if (!firstPerson || launching)
        {
            return;
        }
        var sample = Perf.Now;
        instruments.Draw(state);
        Perf.Add(Perf.Screens, sample);
        // The stick leans with yaw and against roll, and moves fore and aft with pitch, each
        // clamped to -1 to 1.
        var stick = new Vector2(
            Mathf.Clamp(turnRate.x / TurnRateLimit * 1.5f - rollRate / RollRate, -1f, 1f),
            Mathf.Clamp(turnRate.y / TurnRateLimit * 1.5f, -1f, 1f));
        model.Animate(stick, lever, Time.time);
        model.ShowWalkie(Walkie.Instance != null && Walkie.Instance.Transmitting, Time.time);
    }

    private void OnGUI()
    {
        var sample = Perf.Now;
        OnGUITimed();
        Perf.Add(Perf.JetGui, sample);
    }

    /// <summary>
    /// Draws only on repaint events. Not flying, only the board prompt shows.
    /// </summary>
    private void OnGUITimed()
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (!flying)
        {
            ParkedPrompt();
            return;
        }

        if (jet == null || cam == null)
        {
            return;
        }

        GUI.depth = 10;
        // In a cockpit take-off the last 0.25 s fades to black. After the take-off, launchFade
        // fades it back out.
        var fade = launching && firstPerson
            ? Mathf.Clamp01((launchTime - (LaunchEnd - 0.25f)) / 0.25f)
            : launchFade;
        if (!launching && launchFade > 0f)
        {
            // The black after a cockpit take-off fades back out.
            launchFade = Mathf.Max(0f, launchFade - Time.unscaledDeltaTime / ChuteOpenDelay);
        }
        if (fade > 0.001f)
        {
            var keep = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, fade);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Gfx.White);
            GUI.color = keep;
        }

        // Sits on top of everything, the fade included.
        if (warping)
        {
            // The jump screen is drawn last and ends the GUI for the frame, with the status text.
            WarpOverlay(Mathf.Clamp01(warpTime / 0.6f), true);
            return;
        }

        if (sky != null)
        {
            // A full-screen tint from the sky at the view position, drawn when it is noticeable.
            var veil = sky.Veil(viewPosition, out var tint);
            if (veil > 0.01f)
            {
                var keep = GUI.color;
                GUI.color = new Color(tint.r, tint.g, tint.b, veil);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Gfx.White);
                GUI.color = keep;
            }
        }
        if (warpFadeOut > 0f)
        {
            warpFadeOut = Mathf.Max(0f, warpFadeOut - Time.unscaledDeltaTime / 1.2f);
            // Arrival fade-out: star lines without text, fading by the square of warpFadeOut.
            WarpOverlay(warpFadeOut * warpFadeOut, false);
        }

        if (launching)
        {
            Style().alignment = TextAnchor.UpperCenter;
            Pixel.Label(new Rect(0f, Screen.height * 0.12f, Screen.width, 60f),
                launchTime < SpoolEnd ? "ENGINE START" : "TAKE-OFF", Style());
            return;
        }

        Crosshair();
        if (!firstPerson)
        {
            ThirdPersonText();
        }
        Hints();

        // The land prompt shows whenever R would start a landing.
        if (LowAndSlow() && !landing)
        {
            Style().alignment = TextAnchor.MiddleCenter;
            Pixel.Label(new Rect(0f, Screen.height * 0.62f, Screen.width, 40f), "[R] LAND", Style());
        }
        if (Time.unscaledTime < flashUntil && flashText != null)
        {
            Style().alignment = TextAnchor.UpperCenter;
            Pixel.Label(new Rect(0f, Screen.height * 0.18f, Screen.width, 40f), flashText, Style());
        }
    }

    // Marks where the shots are going: four small ticks and a dot around the aim point.
    private void Crosshair()
    {
        // Nothing is drawn when the aim point is behind the camera.
        var point = cam.WorldToViewportPoint(aimPoint);
        if (point.z <= 0f)
        {
            return;
        }
        var x = point.x * Screen.width;
        var y = (1f - point.y) * Screen.height;
        // Sizes are set for a 1080-pixel-high screen and scaled to the real height.
        var scale = Screen.height / 1080f;
        var keep = GUI.color;
        GUI.color = firing
            ? new Color(1f, 0.6f, 0.2f, 0.9f)
            : new Color(0.4f, 1f, 0.5f, 0.85f);
        GUI.DrawTexture(new Rect(x - 18f * scale, y - 1.5f * scale, 12f * scale, 3f * scale), Gfx.White);
        GUI.DrawTexture(new Rect(x + 6f * scale, y - 1.5f * scale, 12f * scale, 3f * scale), Gfx.White);
        GUI.DrawTexture(new Rect(x - 1.5f * scale, y - 18f * scale, 3f * scale, 12f * scale), Gfx.White);
        GUI.DrawTexture(new Rect(x - 1.5f * scale, y + 6f * scale, 3f * scale, 12f * scale), Gfx.White);
        GUI.DrawTexture(new Rect(x - 2f * scale, y - 2f * scale, 4f * scale, 4f * scale), Gfx.White);

        // The moon under the crosshair, and whether it can be jumped to.
        var moon = sky != null ? sky.MoonAt(viewPosition, (aimPoint - viewPosition).normalized) : null;
        if (moon != null)
        {
            GUI.color = new Color(0.4f, 1f, 0.5f, 0.95f);
            var style = Style();
            style.alignment = TextAnchor.LowerLeft;
            var level = sky.LevelAt(viewPosition, (aimPoint - viewPosition).normalized);
            // For an unknown level nothing extra is added. LOCKED comes first; then JUMP if
            // nothing blocks it; otherwise a host-only hint for non-hosts.
            var status = level == null ? "" : MoonCompat.Locked(level) ? "   LOCKED" : Jump.Blocked(level) == null ? "   [R] JUMP" : Net.IsHost ? "" : "   (HOST CAN JUMP)";
            Pixel.Label(new Rect(x + 20f * scale, y - 64f * scale, 900f * scale, 44f * scale), moon.ToUpperInvariant() + status, style);
        }
        GUI.color = keep;
    }

    private void ThirdPersonText()
    {
        var style = Style();
        style.alignment = TextAnchor.LowerLeft;
        // PULL UP blinks, switching every quarter second.
        var line = $"SPD {(int)speed}   ALT {(int)state.Altitude}{(state.PullUp && (int)(Time.time * 4f) % 2 == 0 ? "   PULL UP" : "")}";
        Pixel.Label(new Rect(24f, Screen.height - 60f, Screen.width, 40f), line, Style());
    }

    // The controls, shown for a while after take-off and then faded out.
    private void Hints()
    {
        // Shown until 9 s after the take-off ends. The alpha falls over the last second.
        if (Time.time - startTime > LaunchEnd + 9f)
        {
            return;
        }

        var keep = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01((LaunchEnd + 9f) - (Time.time - startTime)));
        Style().alignment = TextAnchor.UpperCenter;
        Pixel.Label(new Rect(0f, Screen.height * 0.06f, Screen.width, 40f),
            "MOUSE steer   A/D roll   W/S speed   RIGHT CLICK fire   E camera   " + CheatMenu.KeysLabel() + " menu / eject", Style());
        GUI.color = keep;
    }

    private GUIStyle hudStyle;

    /// <summary>
    /// One style is built once and reused. Its font size follows the screen height each call, at
    /// least 12.
    /// </summary>
    private GUIStyle Style()
    {
        if (hudStyle == null)
        {
            hudStyle = Pixel.Label();
            hudStyle.fontStyle = FontStyle.Bold;
            hudStyle.normal.textColor = new Color(0.45f, 1f, 0.55f);
        }
        hudStyle.fontSize = Mathf.Max(12, (int)(22f * Screen.height / 1080f));
        return hudStyle;
    }

    /// <summary>
    /// Tears down everything this component owns: flight, chute, sky, wreck, parked jet and
    /// instruments.
    /// </summary>
    private void OnDestroy()
    {
        if (flying)
        {
            Abort();
        }
        EndChute();
        if (sky != null)
        {
            sky.Destroy();
        }
        if (wreck != null)
        {
            wreck.Destroy();
        }
        RemoveParked();
        if (instruments != null)
        {
            instruments.Destroy();
        }
    }

    /// <summary>
    /// A class rather than a struct, so changes made through bullets[i] stay in the list.
    /// </summary>
    private sealed class Bullet
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Life;
        public GameObject Tracer;
    }
}
