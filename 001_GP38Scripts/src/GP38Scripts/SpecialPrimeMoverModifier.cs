/*
 * Empty marker component: the patches apply custom prime-mover audio only to players that have one
 * of these in their parents.
 */
using Model.Physics;
using UnityEngine;

namespace GP38Scripts;

public class SpecialPrimeMoverModifier : MonoBehaviour
{
}
