/*
 * Extends FOV, using its closestTarget and FindTargetsWithDelay, so the local player can pick up
 * SmallItem objects with Space while moving freely. A pickup goes through Inventory's server
 * command and plays a pickup sound at the item's position.
 */
using UnityEngine;

public class PlayerInteraction : FOV
{
    private Inventory _inventory;
    private PlayerController _playerController;
    
    private void Awake()
    {
        _inventory = GetComponentInParent<Inventory>();
        _playerController = GetComponentInParent<PlayerController>();
    }

    private void Start()
    {
        // Starts the inherited FindTargetsWithDelay coroutine once; closestTarget, read here and
        // by PlayerDragController, comes from FOV.
        StartCoroutine(FindTargetsWithDelay());
    }

    void Update()
    {
        if (!isLocalPlayer) return;
        HandleInteractions();
    }

    #region Interaction Functions

        private void HandleInteractions()
        {
            var movementState = _playerController.CurrentMoveState;
            // Blocks pickup while aiming, and also while ragdolled, when the move state is None.
            if(movementState != PlayerController.MoveState.Free)
                return;
            if (Input.GetKeyDown(KeyCode.Space) && closestTarget != null &&closestTarget.GetComponent<SmallItem>() != null)
                PickUpSmallObject(closestTarget.gameObject);
        }
        private void PickUpSmallObject(GameObject obj)
        {
            // The sound plays on this client right after the command is sent, without waiting for
            // the server.
            if (obj.GetComponent<SmallItem>())
            {
                _inventory.CmdAddItem(obj);
                AudioManager.Instance.PlayOneShot(FMODEvents.Instance.itemPickUp, obj.transform.position);
            }
        }

    #endregion
}
