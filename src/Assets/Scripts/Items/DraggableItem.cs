using UnityEngine;

// A draggable item also has a Rigidbody, which the drag pulls.
public class DraggableItem : MonoBehaviour
{
}
