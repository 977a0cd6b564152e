/*
 * Moves a city character in one of two modes: a NavMeshAgent walks it along the nav mesh, and a
 * CharacterController with gravity takes over once it jumps. A second component keeps a sky
 * material's sun settings matched to a directional light. Keyboard and click input go through
 * SetKeyboardInput, RequestJump and HandlePointer. Update then either steers the agent or, while
 * UsingPhysics is set, runs UpdatePhysics, and both paths end in UpdateAnimation. BeginJump hands
 * control from the agent to the body, and TryResumeNavigation, the fall respawn and
 * RestoreEnvironmentPose hand it back. Each handover disables one of the two before enabling the
 * other.
 */
namespace AnimationCity
{
    using System;
    using System.Linq;
    using TMPro;
    using UnityEngine;
    using UnityEngine.AI;
    using UnityEngine.EventSystems;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;
    using UnityEngine.UI;

    /// <summary>
    /// The CharacterController is optional: without one BeginJump returns at once, so the character
    /// never leaves the agent.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public sealed class CityPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Parameter hashes are computed once so the per-frame SetBool calls skip string hashing;
        /// Airborne is written only when the controller defines it, as recorded in Awake.
        /// </summary>
        static readonly int MovingId = Animator.StringToHash("Moving");
        static readonly int RunningId = Animator.StringToHash("Running");
        static readonly int LookId = Animator.StringToHash("LookAround");
        static readonly int AirborneId = Animator.StringToHash("Airborne");
        public Animator animator;
        public Camera viewCamera;
        /// <summary>
        /// While set, Update returns immediately, so input, platform carrying, jumping and
        /// animation all pause; ResetToGround clears it.
        /// </summary>
        public bool suspendMotion;
        public float walkSpeed = 1.8f;
        public float runSpeed = 3.8f;
        public float turnSpeed = 540;
        /// <summary>
        /// Seconds of idling before LookingAround turns on, and seconds it stays on before the idle
        /// timer restarts; with the defaults the cycle repeats every 23.6 seconds.
        /// </summary>
        public float lookAroundDelay = 8, lookAroundDuration = 15.6f;
        public bool acceptInput = true;
        Vector2 keyboard;
        Vector3 lastPosition;
        /// <summary>
        /// lastClick starts at -10 so the first click can never fall inside the 0.32 second
        /// double-click window.
        /// </summary>
        float idleTime, lookTime, lastClick = -10;
        bool jumpHeld, jumpRequested;
        bool hasAirborneParameter;
        [Header("Jump and rooftop movement")]
        [Min(0.1f)]
        public float jumpHeight = 2.6f;
        [Min(1)]
        public float gravity = 18;
        [Min(0.1f)]
        public float repeatJumpInterval = 0.38f;
        /// <summary>
        /// nextJump is the Time.time before which held or requested jumps are ignored; BeginJump
        /// sets it to now plus repeatJumpInterval.
        /// </summary>
        float verticalSpeed, nextJump;
        public float respawnBelowY = -35;
        Vector2 lastClickPosition;
        bool lastClickWasPlayer;
        /// <summary>
        /// Last point known to lie on the nav mesh; the fall respawn returns the character here.
        /// </summary>
        Vector3 safePosition;
        /// <summary>
        /// Set by OnControllerColliderHit during Body.Move and cleared before every sub-step, so it
        /// reflects only the final step's ground contact.
        /// </summary>
        CityMovingPlatform contactPlatform;
        /// <summary>
        /// Feet position in platform space and the platform's rotation, stored at the end of
        /// UpdatePhysics and consumed by CarryWithPlatform on the next frame.
        /// </summary>
        Vector3 platformLocalFeet;
        Quaternion platformRotation;
        [Header("Superman flight")]
        [Min(0.1f)]
        public float flySpeed = 6;
        [Header("Superman flight")]
        [Min(0.1f)]
        public float fastFlySpeed = 8;
        public bool Flying { get; private set; }
        public bool Hovering { get; private set; }
        /// <summary>
        /// Hover is allowed only while the body drives motion; zeroing vertical speed stops any
        /// rise or fall at once.
        /// </summary>
        public void SetHover(bool value) { Hovering = value && UsingPhysics; if (Hovering) verticalSpeed = 0; }
        public void ToggleHover() { if (Airborne) SetHover(!Hovering); }
        public bool Airborne { get; private set; }
        public bool UsingPhysics { get; private set; }
        public int JumpCount { get; private set; }
        public CharacterController Body { get; private set; }
        public bool Running { get; private set; }
        public bool Moving { get; private set; }
        public bool LookingAround { get; private set; }
        public NavMeshAgent Agent { get; private set; }
        /// <summary>
        /// Null while idle or steering by keyboard; set only by a successful MoveTo.
        /// </summary>
        public Vector3? Destination { get; private set; }
        public CityMovingPlatform RidingPlatform { get; private set; }

        /// <summary>
        /// Agent rotation is turned off because Turn rotates the transform itself at turnSpeed, and
        /// the body starts disabled so the agent owns movement.
        /// </summary>
        void Awake()
        {
            Agent = GetComponent<NavMeshAgent>();
            Agent.updateRotation = false;
            Body = GetComponent<CharacterController>();
            if (Body) Body.enabled = false;
            lastPosition = safePosition = transform.position;
            if (!viewCamera) viewCamera = Camera.main;
            if (animator)
            {
                animator.applyRootMotion = false;
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                    if (parameter.nameHash == AirborneId) hasAirborneParameter = true;
            }
        }

        void Start()
        {
            // A spawn point that is off the mesh but within 2 units of it is snapped onto the
            // mesh; the agent is disabled while the transform moves and then warped there.
            if (!Agent.isOnNavMesh &&
                NavMesh.SamplePosition(transform.position, out NavMeshHit hit, 2, Agent.areaMask))
            {
                Agent.enabled = false;
                transform.position = hit.position;
                Agent.enabled = true;
                Agent.Warp(hit.position);
                lastPosition = transform.position;
            }
        }

        void Update()
        {
            if (!Agent || suspendMotion) return;
            if (acceptInput && Input.GetKeyDown(KeyCode.F)) ToggleHover();
            // Platform carrying runs before input and jumping, so the character first moves with
            // its platform; a jump this frame then clears RidingPlatform.
            CarryWithPlatform();
            if (acceptInput)
            {
                SetKeyboardInput(new(
                    (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                    (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)));
                SetJumpHeld(Input.GetKey(KeyCode.Space));
                if (Input.GetKeyDown(KeyCode.Space)) RequestJump();
                // A left click counts only while the right button is up and the pointer is not
                // over UI.
                if (Input.GetMouseButtonDown(0) && !Input.GetMouseButton(1) &&
                    (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject()))
                    HandlePointer(Input.mousePosition, Time.unscaledTime);
            }
            // Holding Space re-jumps every repeatJumpInterval, with no grounded check; a request
            // made during the cooldown is dropped when the flag is cleared below.
            if ((jumpHeld || jumpRequested) && Time.time >= nextJump) BeginJump();
            jumpRequested = false;
            // The physics path skips all agent logic, including the safePosition update.
            if (UsingPhysics) { UpdatePhysics(); UpdateAnimation(); return; }
            if (!Agent.enabled || !Agent.isOnNavMesh) return;
            safePosition = transform.position;
            Agent.speed = Running ? runSpeed : walkSpeed;
            // A threshold of .01 on the squared magnitude means stick input under 0.1 counts as
            // none. Keyboard input cancels any click path and moves through Agent.Move, so the
            // agent still clamps the character to the mesh.
            if (keyboard.sqrMagnitude > .01f)
            {
                if (Agent.hasPath) Agent.ResetPath();
                Agent.isStopped = true;
                Destination = null;
                Vector3 forward = viewCamera ? viewCamera.transform.forward : Vector3.forward;
                forward.y = 0;
                forward.Normalize();
                // Cross(up, forward) is the camera's right on the ground plane; a forward of
                // (0,0,1) gives (1,0,0). W+D sums to (1,0,1) and is normalized, so diagonals are
                // not faster.
                Vector3 move = (Vector3.Cross(Vector3.up, forward) * keyboard.x +
                                forward * keyboard.y).normalized;
                Agent.Move(move * Agent.speed * Time.deltaTime);
                Turn(move);
                idleTime = 0;
                LookingAround = false;
            }
            else if (Destination.HasValue && !Agent.pathPending)
            {
                // Arrival is reached within stoppingDistance + 0.04 at a speed below about 0.17
                // (the square root of .03); a partial or invalid path also stops movement.
                if (Agent.pathStatus != NavMeshPathStatus.PathComplete ||
                    (Agent.remainingDistance <= Agent.stoppingDistance + .04f &&
                     Agent.velocity.sqrMagnitude < .03f)) StopMovement();
                else Turn(Agent.desiredVelocity);
            }
            UpdateAnimation();
        }

        void UpdateAnimation()
        {
            // Moving comes from horizontal displacement rather than agent velocity, so it works in
            // both modes. The threshold is 0.035 units per second; at 60 fps that is about 0.00058
            // units per frame. The .001 floor keeps it above zero.
            Vector3 delta = transform.position - lastPosition;
            delta.y = 0;
            Moving = !Airborne &&
                     delta.sqrMagnitude > Mathf.Pow(
                         .035f * Mathf.Max(Time.deltaTime,.001f),2);
            lastPosition = transform.position;
            if (Airborne) { idleTime = 0; LookingAround = false; lookTime = 0; }
            if (Moving)
            {
                idleTime = 0;
                LookingAround = false;
                lookTime = 0;
            }
            else if (!Airborne && keyboard.sqrMagnitude < .01f)
            {
                if (!Destination.HasValue)
                {
                    idleTime += Time.deltaTime;
                    if (!LookingAround && idleTime >= lookAroundDelay)
                    {
                        LookingAround = true;
                        lookTime = 0;
                    }
                    if (LookingAround && (lookTime += Time.deltaTime) >= lookAroundDuration)
                    {
                        LookingAround = false;
                        idleTime = 0;
                    }
                }
            }
            if (animator)
            {
                animator.SetBool(MovingId, Moving);
                animator.SetBool(RunningId, Running);
                animator.SetBool(LookId, LookingAround);
                if (hasAirborneParameter) animator.SetBool(AirborneId, Airborne);
            }
        }

        public void SetJumpHeld(bool held) { jumpHeld = held; }
        public float VerticalVelocity { get { return verticalSpeed; } }
        /// <summary>
        /// Restores a saved pose. Agent mode is chosen only when physics is false and a mesh point
        /// lies within 0.5 units with a vertical gap under 0.35. Otherwise the body resumes with
        /// the given airborne state and vertical velocity, and safePosition comes from the nearest
        /// mesh point within 100 units.
        /// </summary>
        public void RestoreEnvironmentPose(Vector3 point, Quaternion rotation, bool physics, bool airborne, bool running, float velocity)
        {
            // StopMovement runs first because it clears the path only while the agent is still
            // enabled.
            StopMovement();
            Agent.enabled = false;
            if (Body) Body.enabled = false;
            transform.SetPositionAndRotation(point, rotation);
            // ResetToGround clears UsingPhysics, Airborne and the body, so each branch below sets
            // up its own mode from a blank state.
            ResetToGround(point);
            bool sampled = NavMesh.SamplePosition(point, out NavMeshHit hit, .5f, Agent.areaMask) &&
                Mathf.Abs(hit.position.y - point.y) < .35f;
            if (!physics && sampled)
            {
                transform.position = hit.position;
                Agent.enabled = true;
                Agent.Warp(hit.position);
                Agent.isStopped = true;
                safePosition = hit.position;
            }
            else
            {
                UsingPhysics = true;
                Airborne = airborne;
                verticalSpeed = velocity;
                if (Body) Body.enabled = true;
                if (NavMesh.SamplePosition(point, out NavMeshHit fallback, 100, Agent.areaMask))
                    safePosition = fallback.position;
            }
            lastPosition = transform.position;
            SetRunning(running);
            if (animator && hasAirborneParameter) animator.SetBool(AirborneId, Airborne);
        }

        /// <summary>
        /// Clears all motion and input state and disables the body, but leaves the agent as it is.
        /// Idle is played from time 0 and the animator is updated by zero seconds so the pose shows
        /// immediately.
        /// </summary>
        public void ResetToGround(Vector3 point)
        {
            Hovering = false; suspendMotion = false; RidingPlatform = null;
            UsingPhysics = false; Airborne = false; Flying = false; Moving = false;
            LookingAround = false; verticalSpeed = idleTime = lookTime = 0;
            safePosition = lastPosition = point;
            keyboard = Vector2.zero;
            jumpHeld = jumpRequested = false;
            if (Body) Body.enabled = false;
            if (animator)
            {
                animator.SetBool(MovingId, false);
                animator.SetBool(LookId, false);
                if (hasAirborneParameter) animator.SetBool(AirborneId, false);
                if (animator.HasState(0, Animator.StringToHash("Idle")))
                {
                    animator.Play("Idle", 0, 0);
                    animator.Update(0);
                }
            }
            CityFlightEffects effects = GetComponentInChildren<CityFlightEffects>();
            if (effects && effects.enabled)
            {
                // Disabling and re-enabling the flight effects runs their OnDisable and OnEnable
                // handlers.
                effects.enabled = false;
                effects.enabled = true;
            }
        }

        /// <summary>
        /// The request lasts only until the end of the next Update.
        /// </summary>
        public void RequestJump()
        {
            jumpRequested = true;
        }
        /// <summary>
        /// Switches from agent to body if needed, then sets takeoff speed v = sqrt(2gh). With the
        /// defaults, sqrt(2*18*2.6) is about 9.67 units per second, which peaks about 2.6 units up
        /// under gravity 18. Because airborne jumps are allowed, JumpCount counts every jump.
        /// </summary>
        void BeginJump()
        {
            if (!Body) return;
            RidingPlatform = null;
            if (!UsingPhysics)
            {
                StopMovement();
                Agent.enabled = false;
                Body.enabled = true;
                UsingPhysics = true;
            }
            verticalSpeed = Mathf.Sqrt(2 * Mathf.Max(1, gravity) * Mathf.Max(.1f, jumpHeight));
            Airborne = true;
            nextJump = Time.time + repeatJumpInterval;
            JumpCount++;
            LookingAround = false;
            idleTime = 0;
        }
        void UpdatePhysics()
        {
            if (!Body || !Body.enabled) return;
            // Transform changes made directly this frame, such as platform carrying, are pushed to
            // physics before the controller moves.
            Physics.SyncTransforms();
            Vector3 forward = viewCamera ? viewCamera.transform.forward : Vector3.forward;
            forward.y = 0;
            forward.Normalize();
            Vector3 move = Vector3.ClampMagnitude(
                Vector3.Cross(Vector3.up, forward) * keyboard.x + forward * keyboard.y, 1);
            if (move.sqrMagnitude > .01f) Turn(move);
            // Any airborne frame with forward input counts as flight and uses the flight speeds.
            Flying = Airborne && keyboard.y > .01f;
            float speed = Flying
                ? Running ? fastFlySpeed : flySpeed
                : Running ? runSpeed : walkSpeed;
            CollisionFlags flags = 0;
            float remaining = Time.deltaTime;
            // The frame is split into sub-steps of at most 0.02 seconds; a 0.05 second frame gives
            // ceil(2.5) = 3 steps of about 0.0167.
            int steps = Mathf.Max(1, Mathf.CeilToInt(remaining / .02f));
            float stepTime = remaining / steps;
            bool grounded = false;
            for (int i = 0; i < steps; i++)
            {
                // In flight or hover, vertical speed cannot go negative and decays toward zero by
                // gravity per step, so the character coasts up and never falls. Otherwise gravity
                // applies down to a terminal speed of -35.
                verticalSpeed = Flying || Hovering
                    ? Mathf.MoveTowards(Mathf.Max(0,verticalSpeed), 0,
                        gravity * stepTime)
                    : Mathf.Max(-35, verticalSpeed - gravity * stepTime);
                contactPlatform = null;
                flags = Body.Move((move * speed + Vector3.up * verticalSpeed) * stepTime);
                if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0)
                    verticalSpeed = 0;
                grounded = (flags & CollisionFlags.Below) != 0 && verticalSpeed <= 0;
                // A small downward speed keeps the controller pressed onto the ground, so the
                // Below flag stays set on the next step.
                if (grounded) verticalSpeed = -2;
            }
            Airborne = !grounded;
            if (grounded)
            {
                Flying = false;
                Hovering = false;
            }
            RidingPlatform = grounded ? contactPlatform : null;
            if (RidingPlatform)
            {
                platformLocalFeet = RidingPlatform.transform
                    .InverseTransformPoint(transform.position);
                platformRotation = RidingPlatform.transform.rotation;
            }
            // Navigation resumes only when grounded, with jump released so held repeat jumps keep
            // the body, and not on a platform, which the agent cannot follow.
            if (grounded && !jumpHeld && !RidingPlatform) TryResumeNavigation();
            // Falling below respawnBelowY returns the character to safePosition under agent
            // control.
            if (transform.position.y < respawnBelowY)
            {
                RidingPlatform = null;
                Body.enabled = false;
                transform.position = safePosition;
                UsingPhysics = false;
                Airborne = false;
                Flying = false;
                verticalSpeed = 0;
                Agent.enabled = true;
                Agent.Warp(safePosition);
                lastPosition = safePosition;
                StopMovement();
            }
        }
        /// <summary>
        /// Moves the character to its stored feet point in the platform's current transform and
        /// turns its facing by the platform's rotation change since the last frame. The body is
        /// disabled around the direct position write, and lastPosition shifts by the carry so
        /// UpdateAnimation does not count it as walking.
        /// </summary>
        void CarryWithPlatform()
        {
            if (!RidingPlatform || !UsingPhysics || Airborne || !Body || !Body.enabled)
            {
                RidingPlatform = null;
                return;
            }
            Transform platform = RidingPlatform.transform;
            Vector3 deck = platform.TransformPoint(platformLocalFeet);
            Vector3 carry = deck - transform.position;
            Vector3 turned = platform.rotation * Quaternion.Inverse(platformRotation) * transform.forward;
            turned.y = 0;
            Body.enabled = false;
            transform.position = deck;
            if (turned.sqrMagnitude > .001f)
                transform.rotation = Quaternion.LookRotation(turned, Vector3.up);
            Body.enabled = true;
            lastPosition += carry;
            platformRotation = platform.rotation;
        }
        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Only contacts on surfaces facing mostly upward (normal y above .55, roughly slopes
            // under 57 degrees) near the feet count. GetComponentInParent gives null on ordinary
            // ground.
            if (hit.normal.y > .55f && hit.point.y < transform.position.y + Body.stepOffset + .2f)
                contactPlatform = hit.collider.GetComponentInParent<CityMovingPlatform>();
        }
        /// <summary>
        /// Snaps onto the mesh only if a point lies within 0.25 units with at most a 0.16 vertical
        /// gap. If the agent still cannot attach, the body is re-enabled and false is returned.
        /// </summary>
        bool TryResumeNavigation()
        {
            NavMeshQueryFilter filter = new()
            {
                agentTypeID = Agent.agentTypeID,
                areaMask = Agent.areaMask
            };
            if (!NavMesh.SamplePosition(transform.position, out NavMeshHit hit, .25f, filter) ||
                Mathf.Abs(hit.position.y - transform.position.y) > .16f) return false;
            Body.enabled = false;
            transform.position = hit.position;
            Agent.enabled = true;
            if (!Agent.isOnNavMesh)
            {
                Agent.enabled = false;
                Body.enabled = true;
                return false;
            }
            Agent.Warp(hit.position);
            Agent.isStopped = true;
            UsingPhysics = false;
            Airborne = false;
            Flying = false;
            verticalSpeed = 0;
            safePosition = hit.position;
            return true;
        }
        /// <summary>
        /// Clamping to length 1 turns an input of (1,1) into about (0.707,0.707).
        /// </summary>
        public void SetKeyboardInput(Vector2 value) { keyboard = Vector2.ClampMagnitude(value, 1); }
        public void SetRunning(bool running) { Running = running; if (Agent) Agent.speed = running ? runSpeed : walkSpeed; }
        public void StopMovement()
        {
            if (Agent && Agent.enabled && Agent.isOnNavMesh)
            {
                Agent.ResetPath();
                Agent.isStopped = true;
            }
            Destination = null;
        }
        /// <summary>
        /// Rejects the move while the body is active or off the mesh, when the target is not within
        /// 0.85 units of the mesh or more than 0.65 above or below it, or when the path is
        /// incomplete. Keyboard input is cleared so Update does not cancel the new path at once.
        /// </summary>
        public bool MoveTo(Vector3 point, bool run)
        {
            if (!Agent || UsingPhysics || !Agent.enabled || !Agent.isOnNavMesh ||
                !NavMesh.SamplePosition(point, out NavMeshHit hit, .85f, Agent.areaMask) ||
                Mathf.Abs(hit.position.y - point.y) > .65f) return false;
            NavMeshPath path = new();
            if (!Agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) return false;
            SetRunning(run); keyboard = Vector2.zero;
            Agent.isStopped = false; Agent.SetPath(path);
            Destination = hit.position; LookingAround = false; idleTime = 0;
            return true;
        }
        public bool HandlePointer(Vector2 screenPoint, float time)
        {
            if (!viewCamera) return false;
            // The ray is 300 units long against all layers with triggers included; the hits are
            // sorted because RaycastAll does not order them, and the nearest qualifying hit
            // decides.
            RaycastHit[] hits = Physics.RaycastAll(viewCamera.ScreenPointToRay(screenPoint), 300, ~0, QueryTriggerInteraction.Collide);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                bool player = hit.transform == transform || hit.transform.IsChildOf(transform);
                // Triggers are skipped unless they belong to the character itself.
                if (hit.collider.isTrigger && !player) continue;
                // A double click needs under 0.32 seconds between clicks, at most 28 pixels apart
                // (784 = 28²), and the same kind of target as before.
                bool doubleClick = time - lastClick <= .32f &&
                    (screenPoint - lastClickPosition).sqrMagnitude <= 784 &&
                    player == lastClickWasPlayer;
                lastClick = time;
                lastClickPosition = screenPoint;
                lastClickWasPlayer = player;
                if (player)
                {
                    // A double click on the character toggles running; a double click on ground
                    // runs to the point.
                    if (doubleClick) SetRunning(!Running);
                    return true;
                }
                // Surfaces facing mostly sideways, with normal y under .45, are rejected as
                // destinations.
                if (hit.normal.y < .45f) return false;
                return MoveTo(hit.point, doubleClick);
            }
            return false;
        }
        /// <summary>
        /// Rotates at most turnSpeed degrees per second, which is 9 degrees per frame at 60 fps
        /// with the default 540. Near-vertical or zero directions are ignored.
        /// </summary>
        void Turn(Vector3 direction)
        {
            direction.y = 0; if (direction.sqrMagnitude <= .005f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(direction), turnSpeed * Time.deltaTime);
        }
        /// <summary>
        /// Losing focus drops keyboard and jump input, so input set through SetKeyboardInput or a
        /// held jump does not persist.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            if (!focus)
            {
                keyboard = Vector2.zero;
                jumpHeld = false;
                jumpRequested = false;
            }
        }
        void OnDisable() { keyboard = Vector2.zero; jumpHeld = false; jumpRequested = false; Destination = null; RidingPlatform = null; }
    }

    /// <summary>
    /// ExecuteAlways makes the sky follow the light in the editor as well. lastDirection points
    /// toward the sun, and LateUpdate reapplies only when that exact vector changes.
    /// </summary>
    [ExecuteAlways]
    public sealed class CitySkyAtmosphere : MonoBehaviour
    {
        public Light sun;
        public Material skyMaterial;
        [UnityEngine.Range(.25f, 3)]
        public float sunRadius = 1.35f;
        [UnityEngine.Range(1, 8)]
        public float sunBrightness = 3;
        [UnityEngine.Range(0, 1)]
        public float scattering = .32f;
        Vector3 lastDirection;

        void OnEnable() { Apply(); }
        void OnValidate() { Apply(); }
        void LateUpdate() { if (sun && lastDirection != -sun.transform.forward) Apply(); }
        public void Apply()
        {
            if (!skyMaterial || !sun) return;
            lastDirection = -sun.transform.forward;
            skyMaterial.SetVector("_SunDirection", new Vector4(lastDirection.x, lastDirection.y, lastDirection.z, 0));
            skyMaterial.SetFloat("_SunRadius", sunRadius);
            skyMaterial.SetFloat("_SunIntensity", sunBrightness);
            skyMaterial.SetFloat("_Haze", scattering);
        }
    }
}
