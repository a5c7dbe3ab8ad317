/*
 * Runs a networked player's movement, posture, aiming, throw and kick actions, and ragdoll
 * recovery through three independent state machines (posture, move, action). Each machine has at
 * most one coroutine running, which is stopped and replaced on every transition. Input System
 * callbacks only set the _isAiming and _isCrouching flags or request throw and kick. The posture
 * and move coroutines poll those flags every frame and switch state themselves. Update samples the
 * stick and rotates the orientation and model, while FixedUpdate turns input into Rigidbody force
 * and caps horizontal speed at _currentSpeed, which the state coroutines set; both return early
 * unless this is the local player.
 */
using System.Collections;
using UnityEngine;
using Mirror;
using UnityEngine.InputSystem;

public class PlayerController : NetworkBehaviour
{
    /// <summary>
    /// None means no posture coroutine runs, as during a ragdoll; TransitionToPostureState has no
    /// case for it, so entering None only stops the current coroutine.
    /// </summary>
    public enum PostureState
    {
        None,
        Standing,
        Crouching,
    }
    /// <summary>
    /// As with posture, None stops the move coroutine without starting another, so aim input is no
    /// longer polled.
    /// </summary>
    public enum MoveState
    {
        None,
        Free,
        Aiming,
    }
    /// <summary>
    /// Throw, Kick and StandUp each return to Idle after the length of their animation clip;
    /// Ragdoll stays until TriggerStandUp is called.
    /// </summary>
    public enum ActionState
    {
        None,
        Idle,
        Throw,
        Kick,
        Ragdoll,
        StandUp,
    }

    [Header("Player Movement Settings")]
    [SerializeField] private float walkSpeed;
    [SerializeField] private float aimSpeed;
    [SerializeField] private float crouchSpeed;
    /// <summary>
    /// Used as a Slerp factor after multiplying by Time.deltaTime; at 60 fps the default 0.005
    /// moves the model about 0.00008 of the remaining angle per frame.
    /// </summary>
    [SerializeField] private float rotationSpeed = 0.005f;
    /// <summary>
    /// Yaw in degrees added to the movement-facing rotation in RotatePlayer, for a model whose
    /// forward axis differs from its travel direction.
    /// </summary>
    [SerializeField] private float animationRotationOffset;

    /// <summary>
    /// CrouchingState lowers the capsule centre by half the height difference so the capsule's
    /// bottom stays put; defaults: 2.7 - 0.3 = 2.4, centre 1.32 - 1.2 = 0.12, bottom -0.03 in both
    /// postures.
    /// </summary>
    [SerializeField] private float crouchColliderHeight = 0.3f;
    [SerializeField] private float standingColliderHeight = 2.7f;
    [SerializeField] private float standingColliderCenterY = 1.32f;
    /// <summary>
    /// HandleAiming lerps strafe values by deltaTime / 0.1, about 0.167 per frame at 60 fps.
    /// </summary>
    private float _strafeSmoothTime = 0.1f;

    [Header("Collider Settings")]
    [SerializeField] private Collider headCollider;

    [Header("Player Controls")]
    public InputActionReference moveInput;
    public InputActionReference crouchInput;
    public InputActionReference aimInput;
    public InputActionReference throwInput;
    public InputActionReference kickInput;

    [Header("References")]
    [SerializeField] private Transform orientation;
    [SerializeField] private Transform player;
    [SerializeField] private Transform playerModel;

    /// <summary>
    /// Set true by the Idle action and false by Ragdoll; gates stick sampling, rotation, and the
    /// aim and crouch callbacks.
    /// </summary>
    public bool canMove;
    private Vector2 _inputDirection;
    private Vector3 _moveDirection;
    private Animator _anim;
    private Rigidbody _rb;
    private CapsuleCollider _capsuleCollider;
    private UnityEngine.Camera _cam;
    private Inventory _inventory;
    private PlayerRagdoll _playerRagdoll;
    private PlayerAnimationEvents _playerAnimationEvents;
    private PlayerDragController _playerDragController;
    /// <summary>
    /// Serves both as the force scale in MovePlayer and as the horizontal speed cap in
    /// SpeedControl; the posture states set it, and Kick and Ragdoll set it to 0.
    /// </summary>
    private float _currentSpeed;

    private Quaternion _defaultRotation;
    private Quaternion _animationRotationOffset;
    /// <summary>
    /// Written only by the input callbacks and read each frame by the posture and move coroutines.
    /// </summary>
    [SerializeField] private bool _isCrouching;
    [SerializeField] private bool _isAiming;
    private float _normalizedMoveSpeed;
    private float _currentStrafeX;
    private float _currentStrafeZ;
    
    /// <summary>
    /// Handles of the coroutine running for each machine, kept so a transition can stop the old one
    /// before starting the next.
    /// </summary>
    private Coroutine _postureStateCoroutine;
    private Coroutine _moveStateCoroutine;
    private Coroutine _actionStateCoroutine;

    public PostureState CurrentPostureState;
    public MoveState CurrentMoveState;
    public ActionState CurrentActionState;

    /// <summary>
    /// Called by PlayerHealth's isDead hook; a repeat call while already ragdolled is ignored by
    /// the same-state check.
    /// </summary>
    public void TriggerRagdoll()
    {
        TransitionToActionState(ActionState.Ragdoll);
    }
    /// <summary>
    /// Leaves the ragdoll by starting StandUpState, which ends in Idle.
    /// </summary>
    public void TriggerStandUp()
    {
        TransitionToActionState(ActionState.StandUp);
    }

    #region UnityFunctions

        /// <summary>
        /// All three states are reset to None so the transitions in OnStartClient differ from the
        /// current state and are not skipped by the same-state check.
        /// </summary>
        private void Awake()
        {
            _anim = GetComponentInChildren<Animator>();
            _rb = GetComponentInChildren<Rigidbody>();
            _capsuleCollider = GetComponent<CapsuleCollider>();
            _cam = FindFirstObjectByType<UnityEngine.Camera>();
            _inventory = GetComponent<Inventory>();
            _playerRagdoll = GetComponentInChildren<PlayerRagdoll>();
            _playerAnimationEvents = GetComponentInChildren<PlayerAnimationEvents>();
            _playerDragController = GetComponent<PlayerDragController>();

            CurrentPostureState = PostureState.None;
            CurrentMoveState = MoveState.None;
            CurrentActionState = ActionState.None;
        }

        /// <summary>
        /// Start runs after Awake, so the model's local rotation is recorded before anything
        /// rotates it.
        /// </summary>
        void Start()
        {
            _defaultRotation = playerModel.localRotation;
            _animationRotationOffset = Quaternion.Euler(0, animationRotationOffset, 0);
            _playerRagdoll.CmdEnableRagdoll();
        }

        /// <summary>
        /// Input and rotation follow the render frame; force and speed capping run in FixedUpdate
        /// with the physics step.
        /// </summary>
        void Update()
        {
            if(!isLocalPlayer) return;

            GetPlayerInput();
            
            // Rotation is frozen while ragdolled, since canMove is false then.
            if(canMove)
                RotatePlayer();
        }

        private void FixedUpdate()
        {
            if (!isLocalPlayer) return;

            // MovePlayer adds force from the stored input, then SpeedControl trims horizontal
            // velocity to _currentSpeed and leaves the vertical part alone.
            MovePlayer();
            SpeedControl();
        }
        
    #endregion
    
    /// <summary>
    /// OnStartClient runs for every client copy of the player, not only the local one, so remote
    /// copies also start the state coroutines that set animator parameters and colliders.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();

        TransitionToPostureState(PostureState.Standing);
        TransitionToMoveState(MoveState.Free);
        TransitionToActionState(ActionState.Idle);
    }

    /// <summary>
    /// Aim and crouch use started/canceled pairs, so each stays active only while held; throw and
    /// kick fire once on performed.
    /// </summary>
    private void OnEnable()
    {
        aimInput.action.started += OnAimStart;
        aimInput.action.canceled += OnAimEnd;

        crouchInput.action.started += OnCrouchStart;
        crouchInput.action.canceled += OnCrouchEnd;

        throwInput.action.performed += OnThrow;
        kickInput.action.performed += OnKick;
    }

    /// <summary>
    /// Each reference and its action is checked before unsubscribing, so teardown does not throw
    /// when one is unassigned.
    /// </summary>
    private void OnDisable()
    {
        if(aimInput?.action != null)
        {
            aimInput.action.started -= OnAimStart;
            aimInput.action.canceled -= OnAimEnd;
        }
            
        if(crouchInput?.action != null)
        {
            crouchInput.action.started -= OnCrouchStart;
            crouchInput.action.canceled -= OnCrouchEnd;
        }
            
        if(throwInput?.action != null)
            throwInput.action.performed -= OnThrow;
            
        if(kickInput?.action != null)
            kickInput.action.performed -= OnKick;
    }

    #region StateMachine

        /// <summary>
        /// The coroutine being stopped may be the caller itself; its while loop also tests the
        /// current state, so it does not carry on in the old state.
        /// </summary>
        private void TransitionToPostureState(PostureState newState)
        {
            if (CurrentPostureState == newState) return;
            if(_postureStateCoroutine != null) StopCoroutine(_postureStateCoroutine);
            
            CurrentPostureState = newState;
            switch (newState)
            {
                case PostureState.Standing:
                    _postureStateCoroutine = StartCoroutine(StandingState());
                    break;
                case PostureState.Crouching:
                    _postureStateCoroutine = StartCoroutine(CrouchingState());
                    break;
            }
        }
        private void TransitionToMoveState(MoveState newState)
        {
            if (CurrentMoveState == newState) return;
            if(_moveStateCoroutine != null) StopCoroutine(_moveStateCoroutine);
            
            CurrentMoveState = newState;
            switch (newState)
            {
                case MoveState.Free:
                    _moveStateCoroutine = StartCoroutine(FreeState());
                    break;
                case MoveState.Aiming:
                    _moveStateCoroutine = StartCoroutine(AimingState());
                    break;
            }
        }
        private void TransitionToActionState(ActionState newState)
        {
            if (CurrentActionState == newState) return;
            if(_actionStateCoroutine != null) StopCoroutine(_actionStateCoroutine);
            
            CurrentActionState = newState;
            switch (newState)
            {
                case ActionState.Idle:
                    _actionStateCoroutine = StartCoroutine(ActionIdleState());
                    break;
                case ActionState.Throw:
                    _actionStateCoroutine = StartCoroutine(ThrowState());
                    break;
                case ActionState.Kick:
                    _actionStateCoroutine = StartCoroutine(KickState());
                    break;
                case ActionState.Ragdoll:
                    _actionStateCoroutine = StartCoroutine(RagdollState());
                    break;
                case ActionState.StandUp:
                    _actionStateCoroutine = StartCoroutine(StandUpState());
                    break;
            }
        }
        
        /// <summary>
        /// Applies the standing animation flag, head collider, walk speed and full-height capsule
        /// once, then polls _isCrouching every frame.
        /// </summary>
        private IEnumerator StandingState()
        {
            _anim.SetBool("isCrouching", false);
            headCollider.enabled = true;
            _currentSpeed = walkSpeed;

            _capsuleCollider.height = standingColliderHeight;
            _capsuleCollider.center = new Vector3(_capsuleCollider.center.x, standingColliderCenterY, _capsuleCollider.center.z);
            while (CurrentPostureState == PostureState.Standing)
            {
                if (_isCrouching)
                    TransitionToPostureState(PostureState.Crouching);
                yield return null;
            }
        }
        /// <summary>
        /// Mirrors StandingState: it shrinks the capsule, turns off the head collider and uses
        /// crouchSpeed until crouch is released.
        /// </summary>
        private IEnumerator CrouchingState()
        {
            _anim.SetBool("isCrouching", true);
            headCollider.enabled = false;
            _currentSpeed = crouchSpeed;

            var colliderHeightOffset =  standingColliderHeight - crouchColliderHeight;
            _capsuleCollider.height = crouchColliderHeight;
            _capsuleCollider.center = new Vector3(_capsuleCollider.center.x, standingColliderCenterY - colliderHeightOffset * 0.5f, _capsuleCollider.center.z);
            while (CurrentPostureState == PostureState.Crouching)
            {
                if (!_isCrouching)
                    TransitionToPostureState(PostureState.Standing);
                yield return null;
            }
        }
        /// <summary>
        /// StartCoroutine runs this body up to its first yield at once, so if aim is still held the
        /// switch to Aiming happens in the same call.
        /// </summary>
        private IEnumerator FreeState()
        {
            _anim.SetBool("isAiming", false);
            while (CurrentMoveState == MoveState.Free)
            {
                if (_isAiming)
                    TransitionToMoveState(MoveState.Aiming);
                yield return null;
            }
        }
        /// <summary>
        /// HandleAiming runs every frame of this state before the release check, so the last frame
        /// before release still updates facing and strafe values.
        /// </summary>
        private IEnumerator AimingState()
        {
            _anim.SetBool("isAiming", true);
            while (CurrentMoveState == MoveState.Aiming)
            {
                HandleAiming();
                if (!_isAiming)
                    TransitionToMoveState(MoveState.Free);

                yield return null;
            }
        }
        /// <summary>
        /// Speed is chosen from the posture before the posture is forced to Standing; if posture is
        /// already Standing that transition is skipped, so this line restores walkSpeed after a
        /// kick.
        /// </summary>
        private IEnumerator ActionIdleState()
        {
            canMove = true;
            
            _currentSpeed = CurrentPostureState == PostureState.Standing ? walkSpeed : crouchSpeed;
            
            // If crouch is still held, StandingState switches straight back to Crouching before
            // its first yield, so the player ends up crouched at crouchSpeed.
            TransitionToPostureState(PostureState.Standing);
            TransitionToMoveState(MoveState.Free);
            
            // Layer 1 carries the throw and layer 2 the kick and stand-up; zero weight hands
            // control back to the base layer.
            _anim.SetLayerWeight(1, 0);
            _anim.SetLayerWeight(2, 0);
            _anim.SetBool("isThrowing", false);
            _anim.SetBool("isKicking", false);
            _anim.SetBool("isStandingUp", false);
            while (CurrentActionState == ActionState.Idle)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Raises layer 1 and the throw flag, then waits one clip length before returning to Idle.
        /// </summary>
        private IEnumerator ThrowState()
        {
            _anim.SetLayerWeight(1, 1);
            _anim.SetBool("isThrowing", true);
            
            // The state lasts as long as the clip length reported by PlayerAnimationEvents for
            // "StandingThrow", whatever the current posture.
            var waitTime = _playerAnimationEvents.GetAnimationClipLength("StandingThrow");
            yield return new WaitForSeconds(waitTime);
            
            if(CurrentActionState == ActionState.Throw)
                TransitionToActionState(ActionState.Idle);
        }
        /// <summary>
        /// With _currentSpeed at 0, SpeedControl caps horizontal velocity at zero, holding the
        /// player in place until Idle sets the speed again.
        /// </summary>
        private IEnumerator KickState()
        {
            _currentSpeed = 0;
            _anim.SetLayerWeight(2, 1);
            _anim.SetBool("isKicking", true);
            
            var waitTime = _playerAnimationEvents.GetAnimationClipLength("playerKicking");
            yield return new WaitForSeconds(waitTime);
            
            TransitionToActionState(ActionState.Idle);
        }
        /// <summary>
        /// Movement stops, the posture and move machines drop to None so their coroutines stop
        /// polling, and the inventory's drop command is called.
        /// </summary>
        private IEnumerator RagdollState()
        {
            _currentSpeed = 0;
            canMove = false;
            
            TransitionToPostureState(PostureState.None);
            TransitionToMoveState(MoveState.None);
            
            _inventory.CmdDropAllItemsFromInventory();
            _anim.SetLayerWeight(1, 0);
            _anim.SetBool("isKicking", false);
            _anim.SetBool("isThrowing", false);
            
            // A disabled Animator stops writing bone transforms, leaving the pose to the physics
            // side until StandUpState turns it back on.
            _anim.enabled = false;

            while (CurrentActionState == ActionState.Ragdoll)
            {
                yield return null;
            }
        }
        /// <summary>
        /// Plays "playerStandUp" on layer 2 from normalized time 0, so it starts at the first frame
        /// even if that state was already current, then returns to Idle after the clip length.
        /// </summary>
        private IEnumerator StandUpState()
        {
            _anim.SetBool("isStandingUp", true);
            _anim.SetLayerWeight(2, 1);
            _playerRagdoll.CmdDisableRagdoll();
            _anim.enabled = true;
            _anim.Play("playerStandUp", 2, 0f);
            
            var waitTime = _playerAnimationEvents.GetAnimationClipLength("playerStandUp");
            yield return new WaitForSeconds(waitTime);
            
            TransitionToActionState(ActionState.Idle);
        }

    #endregion

    #region Movement

        private void GetPlayerInput()
        {
            if (canMove)
                _inputDirection = moveInput.action.ReadValue<Vector2>();
        }
        /// <summary>
        /// Input is mapped onto the orientation's axes and normalized, so diagonals are not faster;
        /// with walkSpeed 5 the force magnitude is 50.
        /// </summary>
        private void MovePlayer()
        {
            _moveDirection = orientation.forward * _inputDirection.y + orientation.right * _inputDirection.x;
            
            _rb.AddForce(_moveDirection.normalized * _currentSpeed * 10f , ForceMode.Force);
            
            var velocity = new Vector3(_rb.linearVelocity.x, 0, _rb.linearVelocity.z);
            // Horizontal speed as a 0 to 1 fraction of the current cap drives the MoveSpeed blend;
            // 2.5 m/s at walkSpeed 5 gives 0.5.
            _normalizedMoveSpeed = Mathf.Clamp01(velocity.magnitude / _currentSpeed);
            _anim.SetFloat("MoveSpeed", _normalizedMoveSpeed);
        }
        /// <summary>
        /// If horizontal speed is 7 with a cap of 5, the flat velocity is rescaled to length 5 in
        /// the same direction, and vertical velocity is kept.
        /// </summary>
        private void SpeedControl()
        {
            Vector3 flatVelocity = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
            
            if (flatVelocity.magnitude > _currentSpeed)
            {
                Vector3 limitedVelocity = flatVelocity.normalized * _currentSpeed;
                _rb.linearVelocity = new Vector3(limitedVelocity.x, _rb.linearVelocity.y, limitedVelocity.z);
            }
        }
        /// <summary>
        /// Turns the orientation horizontally from this object toward the player transform, then
        /// slerps the model toward the input direction plus the yaw offset.
        /// </summary>
        private void RotatePlayer()
        {
            // Using the player's own height here zeroes the vertical part, so dirToTarget is
            // (player.x - x, 0, player.z - z).
            Vector3 playerFlatPos = new Vector3(transform.position.x, player.position.y, transform.position.z);
            var dirToTarget = player.position - playerFlatPos;
            
            // When the two positions line up horizontally the direction is zero, so the
            // orientation keeps its previous forward.
            if(dirToTarget != Vector3.zero)
                orientation.forward = dirToTarget.normalized;

            // The hit is used only to draw a debug line, visible in the Scene view.
            if (Physics.Raycast(orientation.position, orientation.TransformDirection(Vector3.forward), out RaycastHit hit, 100f))
            {
                Debug.DrawRay(orientation.position, orientation.TransformDirection(Vector3.forward) * hit.distance, Color.green);
            }

            Vector3 forwardMovement = orientation.forward * _inputDirection.y + orientation.right * _inputDirection.x;
            
            if (forwardMovement != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(forwardMovement);
                targetRotation *= Quaternion.Euler(0, animationRotationOffset, 0);
                playerModel.rotation = Quaternion.Slerp(playerModel.rotation, targetRotation, Time.deltaTime * rotationSpeed);
            }
        }
        /// <summary>
        /// Faces the model toward where the mouse ray meets a horizontal plane at player height,
        /// then turns the movement direction into the model's local space for the strafe blend.
        /// </summary>
        private void HandleAiming()
        {
            if (!_isAiming) return;

            // Calculate aim direction based on mouse position
            Plane groundPlane = new Plane(Vector3.up, player.position);
            Ray ray = _cam.ScreenPointToRay(Input.mousePosition);

            // Plane.Raycast returns false when the ray is parallel to the plane or points away
            // from it, and the facing then stays unchanged.
            if (groundPlane.Raycast(ray, out float distance))
            {
                Vector3 targetPoint = ray.GetPoint(distance);
                Vector3 aimDirection = (targetPoint - player.position);
                aimDirection.y = 0;

                if (aimDirection != Vector3.zero)
                {
                    playerModel.rotation = Quaternion.LookRotation(aimDirection);
                }
            }

            // Calculate strafe values
            Vector3 rawMoveDirection = orientation.forward * _inputDirection.y + orientation.right * _inputDirection.x;
            // If the model faces +X and input moves along +Z, the local vector is (-1, 0, 0), a
            // pure left strafe.
            var localDirection = playerModel.InverseTransformDirection(rawMoveDirection);
            
            var deadzone = 0.1f;
            if (Mathf.Abs(localDirection.x) < deadzone) localDirection.x = 0;
            if (Mathf.Abs(localDirection.z) < deadzone) localDirection.z = 0;
            
            // The vector is normalized only above length 1, so partial stick input keeps its
            // smaller magnitude.
            if (localDirection.magnitude > 1f)
                localDirection.Normalize();
            
            // Mathf.Lerp clamps its factor, so at a frame time of 0.1 s or more the strafe value
            // jumps straight to the target.
            _currentStrafeX = Mathf.Lerp(_currentStrafeX, localDirection.x, Time.deltaTime / _strafeSmoothTime);
            _currentStrafeZ = Mathf.Lerp(_currentStrafeZ, localDirection.z, Time.deltaTime / _strafeSmoothTime);
            
            _anim.SetFloat("StrafeX", _currentStrafeX);
            _anim.SetFloat("StrafeZ", _currentStrafeZ);
        }

    #endregion

    #region Input Actions
        
        /// <summary>
        /// While canMove is false, presses and releases are ignored, so the flags keep whatever
        /// values they had when the ragdoll began.
        /// </summary>
        private void OnAimStart(InputAction.CallbackContext obj)
        {
            if (!isLocalPlayer || !canMove) return;
            _isAiming = true;
        }
        private void OnAimEnd(InputAction.CallbackContext obj)
        {
            if (!isLocalPlayer || !canMove) return;
            _isAiming = false;
        }
        private void OnCrouchStart(InputAction.CallbackContext obj)
        {
            if (!isLocalPlayer || !canMove) return;
            _isCrouching = true;
        }
        private void OnCrouchEnd(InputAction.CallbackContext obj)
        {
            if (!isLocalPlayer || !canMove) return;
            _isCrouching = false;
        }
        /// <summary>
        /// A throw is allowed only from Idle while aiming; the same-state check and this Idle test
        /// stop it from restarting mid-throw.
        /// </summary>
        private void OnThrow(InputAction.CallbackContext obj)
        {
            if(isLocalPlayer && CurrentActionState == ActionState.Idle && CurrentMoveState == MoveState.Aiming)
                TransitionToActionState(ActionState.Throw);
        }
        /// <summary>
        /// Same rule as throwing: Idle and aiming; KickState then freezes movement for the clip
        /// length.
        /// </summary>
        private void OnKick(InputAction.CallbackContext obj)
        {
            if(isLocalPlayer && CurrentActionState == ActionState.Idle && CurrentMoveState == MoveState.Aiming)
                TransitionToActionState(ActionState.Kick);
        }

    #endregion
}
