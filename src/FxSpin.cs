/*
 * Spins the object about the world vertical axis at Speed degrees per second.
 */
using UnityEngine;

namespace Galdr
{
    public class FxSpin : MonoBehaviour
    {
        public float Speed = 220f;

        void Update()
        {
            transform.Rotate(0f, Speed * Time.deltaTime, 0f, Space.World);
        }
    }
}
