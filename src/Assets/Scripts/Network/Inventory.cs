using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Inventory : NetworkBehaviour
{
    [Header("Inventory")]
    public List<GameObject> items = new List<GameObject>();

    [Command(requiresAuthority = false)]
    public void CmdAddItem(GameObject item)
    {
        RpcAddItem(item);
    }
    [Command(requiresAuthority = false)]
    public void CmdDropAllItemsFromInventory()
    {
        RpcDropAllItems(transform.position);
    }
    [ClientRpc]
    void RpcAddItem(GameObject item)
    {
        items.Add(item);
        item.SetActive(false);
    }
    [ClientRpc]
    void RpcDropAllItems(Vector3 dropPosition)
    {
        foreach (var item in items)
        {
            item.transform.position = dropPosition;
            item.SetActive(true);
        }
        items.Clear();
    }
}
