using System.Collections;
using Mirror;
using UnityEngine;

public class FOV : NetworkBehaviour
{
    [Header("Field Of View Settings")]
    [SerializeField] private float viewRadius = 3f;
    [SerializeField] private float viewAngle = 90f;
    [SerializeField] private float searchDelay = 0.2f;
    [SerializeField] private LayerMask targetMask;
    [SerializeField] private Transform playerModel;

    public Transform closestTarget;

    public IEnumerator FindTargetsWithDelay()
    {
        while (true)
        {
            yield return new WaitForSeconds(searchDelay);
            FindClosestTarget();
        }
    }
    private void FindClosestTarget()
    {
        closestTarget = null;
        var closestDistance = viewRadius;
        foreach (var target in Physics.OverlapSphere(playerModel.position, viewRadius, targetMask))
        {
            var dirToTarget = target.transform.position - playerModel.position;
            if (Vector3.Angle(playerModel.forward, dirToTarget) > viewAngle / 2 || dirToTarget.magnitude > closestDistance)
                continue;

            closestDistance = dirToTarget.magnitude;
            closestTarget = target.transform;
        }
    }
}
