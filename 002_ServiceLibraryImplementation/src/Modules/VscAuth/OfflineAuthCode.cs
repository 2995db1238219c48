/*
 * Holds one offline logon code: an optional leading id letter, a six-digit OTP, then the masked
 * counter. Parse splits these parts and unmasks the counter with HotpCounterConverter, using the
 * OTP as the key. For example, "B1234560" gives the id B, the OTP "123456" and the counter 7.
 */
using System;

namespace ServiceLibrary.Implementation.Modules.VscAuth
{
    internal sealed class OfflineAuthCode
    {
        private const int OTP_LENGTH = 6;

        public char OfflineId { get; }
        public string Otp { get; }
        public uint Counter {  get; }

        public OfflineAuthCode(char offlineId, string otp, uint counter)
        {
            // The 25 letters A to Y match the range that GetAvailableOfflineId hands out.
            if(offlineId < 'A' || offlineId > 'Y')
            {
                throw new ArgumentException($"UserId must be in range from {'A'} to {'Y'}.", nameof(offlineId));
            }

            OfflineId = offlineId;
            Otp = otp;
            Counter = counter;
        }

        public static OfflineAuthCode Parse(string code)
        {
            int index = 0;
            char offlineId = 'A';

            // Without a leading letter, the id defaults to 'A' and the OTP starts at position 0. A
            // lowercase letter passes this test but then fails the range check in the constructor.
            if (Char.IsLetter(code[0]))
            {
                index = 1;
                offlineId = code[0];
            }
           
            var otp = code.Substring(index, OTP_LENGTH);
            var converter = new HotpCounterConverter();
            // Everything after the OTP is treated as the masked counter.
            var counter = converter.RevealCounter(otp, code.Substring(OTP_LENGTH + index));

            return new OfflineAuthCode(offlineId, otp, counter);
        }        
    }
}
