using UnityEngine;

public class SmallItem : MonoBehaviour
{
}
