/*
 * Holds a serialized reference to a shooting game and no other state.
 */
using UnityEngine;

public class DesktopBulletDestroyer : MonoBehaviour
{
    [SerializeField] private DesktopShootingGame _shootingGame;
}
