/*
 * Empty MonoBehaviour that declares no fields, methods or Unity callbacks, so attaching it adds no
 * behaviour.
 */
using UnityEngine;

public class CharacterSpawn : MonoBehaviour
{
}
