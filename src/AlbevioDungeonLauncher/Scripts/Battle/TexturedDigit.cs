/*
 * Holds the RawImage for a single digit, so TexturedNumber can set its texture, color, size and UV
 * rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Albevio.Battle
{
    public class TexturedDigit : MonoBehaviour
    {
        [SerializeField]
        private RawImage digit;
        

        public RawImage Digit { get { return digit; } set { digit = value; } }

    }
}
