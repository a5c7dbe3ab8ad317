using Mirror;
using UnityEngine;

public class PlayerRagdoll : NetworkBehaviour
{
    private Rigidbody[] _ragdollBodies;

    private void Awake()
    {
        _ragdollBodies = GetComponentsInChildren<Rigidbody>();
    }

    [Command(requiresAuthority = false)]
    public void CmdEnableRagdoll()
    {
        RpcSetRagdoll(true);
    }
    [Command(requiresAuthority = false)]
    public void CmdDisableRagdoll()
    {
        RpcSetRagdoll(false);
    }
    [ClientRpc]
    void RpcSetRagdoll(bool isRagdoll)
    {
        foreach (var body in _ragdollBodies)
            body.isKinematic = !isRagdoll;
    }
}
