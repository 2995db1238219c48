/*
 * Masks the decimal digits of a counter with the digits of an OTP and recovers them again. Each
 * counter digit i is shifted by otp[i] + otp[(i+1) mod otpLength], modulo 10, and RevealCounter
 * subtracts the same amount. For example, with OTP "123456" and counter 7: 7+1+2 = 10, so the
 * masked result is "0". Revealing gives 0+20-1-2 = 17, and 17 mod 10 = 7. The counter can have at
 * most as many digits as the OTP, because otpDigits[i] is indexed directly.
 */
using System.Linq;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal class HotpCounterConverter
    {
        public string HideCounter(string otp, uint counter)
        {
            byte[] otpDigits = otp.Select(d => d.ToString()).Select(d => byte.Parse(d)).ToArray();
            byte[] counterDigits = counter.ToString().Select(d => d.ToString()).Select(d => byte.Parse(d)).ToArray();

            for (int i = 0; i < counterDigits.Length; i++)
            {
                // Wraps to 0 after the last OTP digit, so the last counter position pairs that
                // digit with the first one.
                int otpIndex = SumWithOverflow(otpDigits.Length, i, 1);

                counterDigits[i] = System.Convert.ToByte(SumWithOverflow(10,
                    counterDigits[i], otpDigits[i], otpDigits[otpIndex]));
            }

            // The masked string has exactly as many digits as counter.ToString(), with no padding.
            return string.Concat(counterDigits);
        }

        public uint RevealCounter(string otp, string counter)
        {
            byte[] otpDigits = otp.Select(d => d.ToString()).Select(d => byte.Parse(d)).ToArray();
            byte[] counterDigits = counter.ToString().Select(d => d.ToString()).Select(d => byte.Parse(d)).ToArray();

            for (int i = 0; i < counterDigits.Length; i++)
            {
                int index = SumWithOverflow(otpDigits.Length, i, 1);

                // Adding 20 keeps the sum non-negative before the modulo, because the two
                // subtracted digits total at most 18.
                counterDigits[i] = System.Convert.ToByte(SumWithOverflow(10,
                    counterDigits[i], 20, -otpDigits[i], -otpDigits[index]));
            }

            // Any non-digit character in either string makes byte.Parse throw, before this line is
            // reached.
            return uint.Parse(string.Concat(counterDigits));
        }

        int SumWithOverflow(int maxValue, params int[] values)
        {
            return values.Sum() % maxValue;
        }
    }
}
