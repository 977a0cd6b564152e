/*
 * Empty component, limited to one per object, with no behaviour of its own.
 */
using UnityEngine;

namespace AnimationCity
{
    [DisallowMultipleComponent]
    public sealed class CityMovingPlatform : MonoBehaviour
    {
    }
}
