/*
 * Draws an integer as a row of RawImage digits that all share one texture strip, and picks each
 * digit by shifting its UV rect. Initialize must run first, because it stores the source textures
 * and derives the upper bound from the length of the digit array. Value, AddValue and
 * SubstractValue change the number and then call AdjustDigits, which rewrites the UV rect of every
 * digit. In automatic mode the bounds checks are skipped. AdjustDigits then first runs a chain
 * that grows or hides digits and delimiters to fit the value, and lays them out right to left with
 * digits[0] as the ones place.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using UniRx;

namespace Albevio.Battle
{
    public class TexturedNumber : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is the ones place, index 1 the tens, and so on. In automatic mode this array is
        /// replaced by a longer one when the value needs more digits; it never shrinks, and surplus
        /// digits are only deactivated.
        /// </summary>
        [SerializeField]
        private TexturedDigit[] digits;
        [SerializeField]
        private GameObject[] delimiters;
         /// <summary>
         /// Integer part of valueFloat, kept in step by every setter; this is the number the digits
         /// show.
         /// </summary>
         [SerializeField]
        private int value;
        /// <summary>
        /// Fractional accumulator for the float overloads of AddValue and SubstractValue.
        /// </summary>
        [SerializeField]
        private float valueFloat;

        /// <summary>
        /// When true, the maxValue and minValue checks are skipped and the digit and delimiter
        /// counts follow the value.
        /// </summary>
        [SerializeField]
        private bool IsAutomatic = false;
        /// <summary>
        /// In automatic mode, shows a single 0 for a value of zero; otherwise zero leaves no digit
        /// active.
        /// </summary>
        [SerializeField]
        private bool IsShowEmptyZero = false;
        /// <summary>
        /// Turns on the delimiter step of the automatic chain and the layout that groups digits by
        /// three.
        /// </summary>
        [SerializeField]
        private bool IsShowDilimiter = false;

        [SerializeField]
        private GameObject digitPrefab;
        [SerializeField]
        private GameObject delimiterPrefab;

       

        private Texture digitSourceTexture;
        private Texture delimiterSourceTexture;

        /// <summary>
        /// Largest value the initial digit array can show, 10^n - 1 for n digits, e.g. 999 for
        /// three; it is set only in Initialize and is not updated when the array grows.
        /// </summary>
        private int maxValue;
        private int minValue;

        /// <summary>
        /// Only the automatic chain sets these and only the layout reads them; they stay zero until
        /// that chain has run.
        /// </summary>
        private int digitsInUse;
        private int delimitersinUse;

        /// <summary>
        /// Vertical offsets applied to every digit position and every delimiter position.
        /// </summary>
        private float numberYIndent;
        private float delimiterYIndent;

        /// <summary>
        /// Selects the layout that starts at x = 0 and leaves this object's size untouched.
        /// </summary>
        private bool simplifiedPosition;

        public int Value
        {
            get { return value; }
            // Outside automatic mode, values above maxValue are ignored; there is no lower bound
            // check here. Assigning also resets valueFloat to the whole number, which drops any
            // fraction it carried.
            set
            {
                if (value > maxValue && !IsAutomatic)
                {
                    return;
                }
                else
                {
                    this.value = value;
                    valueFloat = this.value;
                    AdjustDigits();
                }
            }
        }

        /// <summary>
        /// Resets the number to zero and records the textures, indents and layout mode that the
        /// other members rely on.
        /// </summary>
        public void Initialize(Texture texture, Texture delimiterTexture = null, float numberYIndent = 0, float delimiterYIndent = 0, bool simplePositioning = false)
        {
            value = 0;
            valueFloat = 0;
            digitSourceTexture = texture;
            delimiterSourceTexture = delimiterTexture;
            this.numberYIndent = numberYIndent;
            this.delimiterYIndent = delimiterYIndent;
            simplifiedPosition = simplePositioning;

            // For three digits the loop turns 1 into 1000, and subtracting 1 below gives 999.
            maxValue = 1;
            foreach (var digit in digits)
            {
                digit.Digit.texture = digitSourceTexture;
                maxValue *= 10;
            }
            // Delimiters are optional at this point, so a missing array is skipped.
            if (delimiters!=null)
            {
                foreach (var delimiter in delimiters)
                {
                    delimiter.GetComponent<RawImage>().texture = delimiterSourceTexture;
                }
            }
           
            maxValue -= 1;
            minValue = 0;

            // Automatic mode returns before AdjustDigits, so nothing is resized or laid out until
            // the value is first set or changed.
            if (IsAutomatic)
            {
                return;
            }

            AdjustDigits();
        }

        /// <summary>
        /// Swaps only the displayed texture; digitSourceTexture is kept, so ResetToSourceTexture
        /// can restore it.
        /// </summary>
        public void SetTexture(Texture texture)
        {
            foreach (var digit in digits)
            {
                digit.Digit.texture = texture;
            }
        }

        public void SetDelimiterTexture(Texture texture)
        {
            foreach (var delimiter in delimiters)
            {
                delimiter.GetComponent<RawImage>().texture = texture;
            }
        }

        /// <summary>
        /// Resizes every digit and delimiter, then reruns the layout, which reads the new digit
        /// width from digits[0].
        /// </summary>
        public void SetDigitSize(Vector2 sizeDelta, Vector2 commaSizeDelta)
        {
            foreach (var digit in digits)
            {
                digit.Digit.GetComponent<RectTransform>().sizeDelta = sizeDelta;
            }

            foreach (var delimiter in delimiters)
            {
                delimiter.GetComponent<RectTransform>().sizeDelta = commaSizeDelta;
            }

            AllignDigitsPosition().Subscribe().AddTo(this);
        }

        /// <summary>
        /// The first digit and the first delimiter are taken to represent their arrays: if both
        /// already show the source textures, nothing is changed.
        /// </summary>
        public void ResetToSourceTexture()
        {
            if (digits.Length > 0)
            {
                if (digits[0].Digit.texture == digitSourceTexture && (delimiters.Length == 0 || delimiters[0].GetComponent<RawImage>().texture == delimiterSourceTexture))
                {
                    return;
                }
            }

            foreach (var digit in digits)
            {
                digit.Digit.texture = digitSourceTexture;
            }

            // The digits are reset by this point; the delimiters are skipped if the first one
            // already shows its source texture.
            if (delimiters.Length > 0)
            {
                if (delimiters[0].GetComponent<RawImage>().texture == delimiterSourceTexture)
                {
                    return;
                }
            }

            foreach (var delimiter in delimiters)
            {
                delimiter.GetComponent<RawImage>().texture = delimiterSourceTexture;
            }
        }

        /// <summary>
        /// Tints the digits only; the delimiters keep their color.
        /// </summary>
        public void SetColor(Color color)
        {
            foreach (var digit in digits)
            {
                digit.Digit.color = color;
            }
        }

        /// <summary>
        /// Adds to both the integer value and the float value, so they stay equal in whole units.
        /// </summary>
        public void AddValue(int value)
        {
            if (this.value + value > maxValue && !IsAutomatic)
            {
                return;
            } else
            {
                this.value += value;
                valueFloat += value;
                AdjustDigits();
            }
        }

        /// <summary>
        /// The fraction builds up in valueFloat and value takes its truncated part. For example,
        /// three adds of 0.4 starting from 0 give valueFloat 1.2 and value 1.
        /// </summary>
        public void AddValue(float value)
        {
            if (valueFloat + value > maxValue && !IsAutomatic)
            {
                return;
            }
            else
            {
                valueFloat += value;
                this.value = (int)valueFloat;
                AdjustDigits();
            }
        }

        /// <summary>
        /// Outside automatic mode, a result below zero is refused.
        /// </summary>
        public void SubstractValue(int value)
        {
            if (this.value - value < minValue && !IsAutomatic)
            {
                return;
            }
            else
            {
                this.value -= value;
                valueFloat -= value;
                AdjustDigits();
            }
        }

        /// <summary>
        /// The cast truncates toward zero. In automatic mode, valueFloat 0.5 minus 1.0 gives -0.5,
        /// and value becomes 0.
        /// </summary>
        public void SubstractValue(float value)
        {
            if (valueFloat - value < minValue && !IsAutomatic)
            {
                return;
            }
            else
            {
                valueFloat -= value;
                this.value = (int)valueFloat;
                AdjustDigits();
            }
        }

        /// <summary>
        /// Copies value so the loop can consume it one decimal place at a time.
        /// </summary>
        private void AdjustDigits()
        {
            int valueBuffer = value;
            if (IsAutomatic)
            {
                // Each step returns Observable.Return, so the chain runs to completion inside
                // Subscribe and digits is already resized when the loop below reads it. AddTo ties
                // the subscription to this component's lifetime.
                AdjustDigitBuffer()
                    .SelectMany(digitCount => AdjustDelimiterBuffer(digitCount))
                    .SelectMany(_ => AllignDigitsPosition()).Subscribe().AddTo(this);
            }
            // Walks every digit, active or not, from the ones place upward; digits beyond the
            // length of the value get 0.
            foreach (var digit in digits)
            {
                int number = valueBuffer % 10;

                // The texture is read as ten equal columns. Digit n uses the column that starts at
                // 0.1 * n, so 7 maps to x 0.7 with width 0.1.
                digit.Digit.uvRect = new Rect(new Vector2(0.1f * (number % 10), 0), new Vector2(0.1f, 1));
                // Drops the last decimal digit, so 1234 becomes 123.
                valueBuffer = (int)(valueBuffer * 0.1f);
            }
        }

        /// <summary>
        /// Counts the decimal digits of value, makes exactly that many digits active, and emits the
        /// count to the delimiter step.
        /// </summary>
        private IObservable<int> AdjustDigitBuffer()
        {
            int valueBuffer = value;
            int digitCount = 0;

            if (IsShowEmptyZero && valueBuffer == 0)
            {
                digitCount = 1;
            } else
            {
                // 1234 gives 4. Zero or a negative value gives 0, unless IsShowEmptyZero applies
                // to zero.
                while (valueBuffer > 0)
                {
                    valueBuffer = (int)(valueBuffer * 0.1f);
                    digitCount += 1;
                }
            }

            digitsInUse = digitCount;

            if (digits.Length < digitCount)
            {
                // デジットの足りなさをオブジェクトインスタンス生成で補う

                TexturedDigit[] digitsTemp = new TexturedDigit[digitCount];
                // Existing digits keep their slots; only the missing ones are instantiated from
                // digitPrefab under this transform.
                for (int i = 0; i < digits.Length; i++)
                {
                    digitsTemp[i] = digits[i];
                }
                for (int i = digits.Length; i < digitCount; i++)
                {
                    GameObject digitTemp = Instantiate(digitPrefab, this.transform);
                    // Forces unit scale whatever the prefab's own scale is.
                    digitTemp.GetComponent<Transform>().localScale = Vector3.one;
                    digitsTemp[i] = digitTemp.GetComponent<TexturedDigit>();
                }
                // Old and new digits alike get digitSourceTexture here, which replaces any texture
                // set through SetTexture.
                foreach (var digit in digitsTemp)
                {
                    digit.GetComponent<RawImage>().texture = digitSourceTexture;
                    digit.gameObject.SetActive(true);
                }

                digits = digitsTemp;
            }
            else if (digits.Length > digitCount)
            {
                // デジットが多すぎる時deactivateで補う
                for (int i = 0; i < digitCount; i++)
                {
                    digits[i].gameObject.SetActive(true);
                }
                // Surplus digits are hidden rather than destroyed, so they can be reused when the
                // value grows again.
                for (int i = digitCount; i < digits.Length; i++)
                {
                    digits[i].gameObject.SetActive(false);
                }
            }
            else
            {
                // デジットが足りる時
                for (int i = 0; i < digits.Length; i++)
                {
                    digits[i].gameObject.SetActive(true);
                }
            }

            return Observable.Return(digitCount);
        }

        /// <summary>
        /// Does for the delimiters what AdjustDigitBuffer does for the digits; it does nothing
        /// unless delimiters are enabled.
        /// </summary>
        private IObservable<Unit> AdjustDelimiterBuffer(int digitCount)
        {
            if (!IsShowDilimiter)
            {
                return Observable.ReturnUnit();
            }
            // Gives one delimiter per 0.3 digits, truncated: 4 digits give 1, 7 give 2, and 3 give
            // 0.
            int delimiterCount = (int)(digitCount * 0.3);

            delimitersinUse = delimiterCount;
            if (delimiters.Length < delimiterCount)
            {
                // デリミタの足りなさをオブジェクトインスタンス生成で補う
                GameObject[] delimiterTemps = new GameObject[delimiterCount];
                for (int i = 0; i < delimiters.Length; i++)
                {
                    delimiterTemps[i] = delimiters[i];
                }
                for (int i = delimiters.Length; i < delimiterCount; i++)
                {
                    GameObject delimiterTemp = Instantiate(delimiterPrefab, this.transform);
                    delimiterTemp.GetComponent<Transform>().localScale = Vector3.one;
                    delimiterTemps[i] = delimiterTemp;
                }
                // As with the digits, every delimiter gets delimiterSourceTexture and is
                // activated.
                foreach (var delimiter in delimiterTemps)
                {
                    delimiter.GetComponent<RawImage>().texture = delimiterSourceTexture;
                    delimiter.gameObject.SetActive(true);
                }

                delimiters = delimiterTemps;
            }
            else if (delimiters.Length > delimiterCount)
            {
                // デリミタが多すぎる時deactivateで補う
                for (int i = 0; i < delimiterCount; i++)
                {
                    delimiters[i].gameObject.SetActive(true);
                }
                for (int i = delimiterCount; i < delimiters.Length; i++)
                {
                    delimiters[i].gameObject.SetActive(false);
                }
            }
            else
            {
                // デリミタが足りる時
                for (int i = 0; i < delimiters.Length; i++)
                {
                    delimiters[i].gameObject.SetActive(true);
                }
            }

            return Observable.ReturnUnit();
        }

        /// <summary>
        /// Positions the active digits, and optionally the delimiters, right to left, using the
        /// size of digits[0] as the step.
        /// </summary>
        private IObservable<Unit> AllignDigitsPosition()
        {
            // With no digits there is no width to measure from.
            if (digits.Length <= 0)
            {
                return Observable.ReturnUnit();
            }
            // In simplified mode this stays the object's full size and is not halved; only the
            // delimiter branch reads it then.
            var sizeImageDest = transform.GetComponent<RectTransform>().sizeDelta;
            var sizeSourceImage = digits[0].GetComponent<RectTransform>().sizeDelta;
            
            if (!simplifiedPosition)
            {
                // Width is one digit width per digit plus one unit per delimiter, and height is
                // one digit. Three digits of width 20 with no delimiters give a width of 60.
                sizeImageDest.x = digitsInUse * sizeSourceImage.x + delimitersinUse;
                sizeImageDest.y = sizeSourceImage.y;
                transform.GetComponent<RectTransform>().sizeDelta = sizeImageDest;

                // From here x is half the width. With a width of 60, the digits below land at 20,
                // 0 and -20.
                sizeImageDest.x *= 0.5f;
            }
           
            
            if (IsShowDilimiter)
            {
                int progress = 0;
                int progressAggregateDelimiter = 0;
                int indexDelimiter = 0;

                for (int i = 0; i < digitsInUse; i++)
                {
                    Vector3 newPosition = new Vector3(sizeImageDest.x - (sizeSourceImage.x * 0.5f) - progress, numberYIndent, 0);
                    digits[i].gameObject.GetComponent<RectTransform>().localPosition = newPosition;

                    progressAggregateDelimiter += 1;
                    // After every third digit, a delimiter is placed at the left edge of that
                    // digit. Progress grows by one digit width either way, so a delimiter takes no
                    // slot of its own. Once the delimiter array runs out, no more are placed.
                    if (progressAggregateDelimiter >= 3 && indexDelimiter < delimiters.Length)
                    {
                        progressAggregateDelimiter = 0;
                        progress += (int)sizeSourceImage.x;
                        Vector3 delimiterPosition = new Vector3(newPosition.x - (sizeSourceImage.x * 0.5f), delimiterYIndent, 0);
                        delimiters[indexDelimiter].GetComponent<RectTransform>().localPosition = delimiterPosition;
                        indexDelimiter += 1;
                    }
                    else
                    {
                        progress += (int)sizeSourceImage.x;
                    }

                }
            }
            else if (simplifiedPosition)
            {
                // Starting progress at one width puts digit 0 at x = 0, and each following digit
                // one full width further left.
                int progress = (int)sizeSourceImage.x;
                for (int i = 0; i < digitsInUse; i++)
                {
                    Vector3 newPosition = new Vector3(sizeSourceImage.x - progress, numberYIndent, 0);
                    digits[i].gameObject.GetComponent<RectTransform>().localPosition = newPosition;

                    progress += (int)sizeSourceImage.x;
                }
            }
            else
            {
                int progress = 0;
                for (int i = 0; i < digitsInUse; i++)
                {
                    Vector3 newPosition = new Vector3(sizeImageDest.x - (sizeSourceImage.x * 0.5f) - progress, numberYIndent, 0);
                    digits[i].gameObject.GetComponent<RectTransform>().localPosition = newPosition;

                    progress += (int)sizeSourceImage.x;
                }
            }

            return Observable.ReturnUnit();
        }
    }
}
