/*
 * Holds an IData serialized by reference, which keeps its concrete subtype.
 */
using UnityEngine;

public class MonoFactory : MonoBehaviour
{
    [SerializeReference] public IData data;
}
