/*
 * Lets the local player attach nearby DraggableItem objects with F and release all of them with G.
 * Attached objects are pulled toward the player once they stray past 80% of _maxDistance, and a
 * line is drawn out to each one. The target comes from PlayerInteraction.closestTarget each frame.
 * Attach and detach go through server commands that change the server's list and send the whole
 * list to every client, which replaces its own list and shows or hides the line renderer.
 * FixedUpdate applies pull forces on every copy whose list is not empty.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
public class PlayerDragController : NetworkBehaviour
{
    [Header("Drag Settings")]
    [SerializeField] private float _dragForce = 50f;
    [SerializeField] private float _maxDistance = 5f;
    [SerializeField] private LineRenderer lineRenderer;
    
    private PlayerInteraction _playerInteraction;
    private PlayerController _playerController;
    private Rigidbody _playerRb;
    private SpringJoint _springJoint;
    private Transform _closestTarget;
    /// <summary>
    /// Replaced wholesale by RpcUpdateDraggedObjects rather than edited on clients.
    /// </summary>
    private List<GameObject> _currentDraggedObjects = new List<GameObject>();
    private List<Vector3> _linePositions = new List<Vector3>();

    private void Awake()
    {
        _playerInteraction = GetComponent<PlayerInteraction>();
        _playerController = GetComponentInParent<PlayerController>();
        _playerRb = GetComponentInParent<Rigidbody>();
        // Hidden until an RPC reports at least one attached object.
        lineRenderer.enabled = false;
    }

    /// <summary>
    /// Runs on every copy: HandleInput exits unless this is the local player, while the line is
    /// drawn everywhere.
    /// </summary>
    private void Update()
    {
        _closestTarget = _playerInteraction.closestTarget;
        HandleInput();
        UpdateLineVisual();
    }

    private void FixedUpdate()
    {
        if(_currentDraggedObjects.Count > 0)
            ApplyDragForces();
    }

    #region Movement Code
        
        private void HandleInput()
        {
            if (!isLocalPlayer) return;
            // Attaching and detaching are blocked during throw, kick, ragdoll and stand-up.
            if(_playerController.CurrentActionState != PlayerController.ActionState.Idle) return;
            
            // Detach / Drop 
            if (_currentDraggedObjects.Count > 0 && Input.GetKeyDown(KeyCode.G))
                CmdDetachAllObjects();

            if(!_closestTarget)
                return;
            
            // Attach / Pick Up
            var draggableItem = _closestTarget.GetComponent<DraggableItem>();
            if(draggableItem != null && Input.GetKeyDown(KeyCode.F))
                CmdAttachObject(draggableItem.gameObject);
        }
        /// <summary>
        /// With _maxDistance 5 the pull starts at 4; at distance 4.5 the strength is 0.5 / 1 = 0.5,
        /// giving force 25; from 5 onward it clamps to 1, giving 50.
        /// </summary>
        private void ApplyDragForces()
        {
            foreach (var draggableGameObject in _currentDraggedObjects)
            {
                // Entries destroyed since attaching compare equal to null here and are skipped.
                if (draggableGameObject == null)
                    continue;
                
                Rigidbody objectRB = draggableGameObject.GetComponent<Rigidbody>();
                
                Vector3 directionToPlayer = transform.position - draggableGameObject.transform.position;
                float distance = directionToPlayer.magnitude;
            
                if (distance > _maxDistance * 0.8f)
                {
                    float forceStrength = Mathf.Clamp01((distance - _maxDistance * 0.8f) / (_maxDistance * 0.2f));
                    objectRB.AddForce(directionToPlayer.normalized * _dragForce * forceStrength);
                }
            }
        }
        private void UpdateLineVisual()
        {
            if(_currentDraggedObjects.Count == 0) return;

            // A path of 1 + 2n points runs out to each object and back to the anchor; for two
            // objects: anchor, first, anchor, second, anchor.
            int drawingPoints = 1 + _currentDraggedObjects.Count * 2;
            Vector3[] linePositions = new Vector3[drawingPoints];
            
            linePositions[0] = transform.position + Vector3.up * 1.5f;

            for (int i = 0; i < _currentDraggedObjects.Count; i++)
            {
                var pointIndex = 1 + i * 2;
                // A destroyed object collapses its segment onto the anchor.
                linePositions[pointIndex] = _currentDraggedObjects[i] ? _currentDraggedObjects[i].transform.position : linePositions[0];
                linePositions[pointIndex + 1] = linePositions[0];
            }
            
            lineRenderer.positionCount = drawingPoints;
            lineRenderer.SetPositions(linePositions);
        }
        
    #endregion

    /// <summary>
    /// requiresAuthority = false lets any client invoke this on this object; an object already in
    /// the list is not added twice.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdAttachObject(GameObject draggableGameObject)
    {
        if (!_currentDraggedObjects.Contains(draggableGameObject))
            _currentDraggedObjects.Add(draggableGameObject);
        RpcUpdateDraggedObjects(_currentDraggedObjects);
    }
    [Command(requiresAuthority = false)]
    public void CmdDetachAllObjects()
    {
        _currentDraggedObjects.Clear();
        RpcUpdateDraggedObjects(_currentDraggedObjects);
    }
    [ClientRpc]
    void RpcUpdateDraggedObjects(List<GameObject> draggableGameObjects)
    {
        _currentDraggedObjects = draggableGameObjects;
        lineRenderer.enabled = _currentDraggedObjects.Count > 0;
    }
}
